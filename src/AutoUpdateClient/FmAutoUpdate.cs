/*
 * Runs the client side of an auto-update: it connects to an update server, receives the server's
 * file list, and either downloads changed files or finishes at once. Socket events arrive off the
 * UI thread and drive the loadingFiles state, while progress is drawn directly on the form through
 * GDIProgressBar and OnPaint. The download state is saved as XML on disconnect and on closing, so
 * a later run reloads it in the field initializer and can resume. Every exit path stops the
 * message loop and then launches AutoUpdateFileMove.exe, passing the names of files to delete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AutoUpdateClientLib;
using ObjectPersistenceLib;
using SocketLib.Share;
using SocketPackageLib;
using System.Threading;
using System.Diagnostics;

namespace AutoUpdateClient
{
    public partial class FmAutoUpdate : Form
    {
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Starts from the list saved by an earlier run, so an unfinished download can be resumed
        /// instead of restarted when the server's list has not changed.
        /// </summary>
        private LoadingFileList loadingFiles = ObjectPersistence<LoadingFileList>.LoadFromXML();
        private GDIProgressBar gDIProgressBar;
        
        /// <summary>
        /// Holds only the value, maximum and area of a progress bar; the form's OnPaint does all
        /// the drawing, and each setter only asks for a repaint.
        /// </summary>
        public class GDIProgressBar
        {
             private Form form;
             
             private Rectangle bounds = new Rectangle(27,300,278,18);
             public Rectangle Bounds
             {
                get { return bounds; }
             }
             
             /// <summary>
             /// Gives the part of the bar that is not yet filled, which OnPaint paints white. For
             /// example, Value 25 and Maximum 100 with width 278 give 69 filled pixels, so the
             /// rectangle starts at X 96 and is 209 wide.
             /// </summary>
             public Rectangle ValueBounds
             {
                get 
                {
                    return new Rectangle(bounds.X + (int)((double)Value/Maximum * bounds.Width),bounds.Y,bounds.Width - (int)((double)Value/Maximum * bounds.Width),bounds.Height);
                }
             }
                
             private long value = 0;          
             public long Value
             {
                get { return value; }
                set 
                { 
                    this.value = value;
                    // The setter can run on a socket thread, so the invalidate is queued to the
                    // form's thread. Only the bar's rectangle is repainted.
                    form.BeginInvoke(new MethodInvoker(() => form.Invalidate(bounds)));
                }
                
             }
             
             private long maximum = 100;
             public long Maximum
             {
                 get{return maximum;}
                 set
                 {
                    maximum = value;
                    form.BeginInvoke(new MethodInvoker(() => form.Invalidate(bounds)));
                 }
             }
             
             public GDIProgressBar(Form form)
             {
                 this.form = form;
             }
        }
        
        private UpdateClient updateClient;
        public FmAutoUpdate()
        {
            InitializeComponent();
            // Captured after InitializeComponent on the UI thread, so that later Post calls from
            // socket callbacks update controls on that thread.
            synchronizationContext = SynchronizationContext.Current;
            // Double buffering keeps the frequent progress repaints from flickering.
            this.DoubleBuffered = true;
            gDIProgressBar = new GDIProgressBar(this);
            
            updateClient = new UpdateClient();
            SocketManager.BinaryInput += SocketManager_BinaryInput;
            SocketManager.Disconnet += SocketManager_Disconnet;
            // Every reported loaded length becomes the bar's value, so progress is counted in
            // bytes against Maximum, which holds TotalLength.
            LoadingFileList.LoadedLengthHandler += delegate(long loadedLength)
            {
                gDIProgressBar.Value = loadedLength;
            };
        }

        void SocketManager_Disconnet(string message)
        {
             // Saves progress before exiting so the next start can resume from the parts already
             // written.
             loadingFiles.StopDownload();
             loadingFiles.SaveAsXML();
             Application.ExitThread();
             Application.Exit();
             // The thread is a foreground thread, so the process stays alive after the message
             // loop ends. It waits one second and then starts the mover. Deleted file names are
             // joined with "|", so a.dll and b.dll become "a.dll|b.dll". Aggregate is called only
             // when the list is not empty.
             new Thread(() =>
             {
                 Thread.Sleep(1000);
                 if (loadingFiles.DeleteFiles.Count > 0)
                     Process.Start("AutoUpdateFileMove.exe",loadingFiles.DeleteFiles.Select(d => d.FileName).Aggregate((d1,d2) => d1 + "|" + d2));
                 else
                     Process.Start("AutoUpdateFileMove.exe");
             })
             {
                 IsBackground = false
             }.Start();
        }
        
        void SocketManager_BinaryInput(byte[] data)
        {
            ReadBytesV2 readBytes = new ReadBytesV2(data,SocketLib.Compression.Deflate.Decompress);
            int messageLength;
            // A frame is accepted only if its first Int32 equals the decompressed length. The next
            // Int32 selects the package type, and frames of any other type are ignored.
            if (readBytes.ReadInt32(out messageLength) && messageLength == readBytes.Length)
            {
                 int socketPackageInt;
                 if(readBytes.ReadInt32(out socketPackageInt))
                 {
                      SocketPackage socketPackage = (SocketPackage)socketPackageInt;
                      switch(socketPackage)
                      {
                          case SocketPackage.SendUpdateFileList :
                              UpdateFilePackageShare ufp;
                              if(readBytes.ReadObject(out ufp))
                              {
                                  loadingFiles.serverUpdateFilePackage = ufp;
                                  // With nothing pending from a saved session, the server's list
                                  // is taken as is.
                                  if(loadingFiles.IsNeedUpdate == false)
                                  {
                                      loadingFiles = LoadingFileList.LoadFromListUpdateFileShare(ufp);
                                      loadingFiles.UpdateType = ufp.UpdateType;
                                      loadingFiles.Version    = ufp.Version;
                                      loadingFiles.Changelog  = ufp.Changelog;
                                  }
                                  else
                                  {
                                      LoadingFileList lfList = LoadingFileList.LoadFromListUpdateFileShare(ufp);
                                      List<string> serverCheckList = lfList.LoadingFiles.Select(l=> l.FileCheckNum).ToList();
                                      List<string> lfListOldCheckList = loadingFiles.LoadingFiles.Select(l => l.FileCheckNum).ToList();
                                      // Except yields the server check values that are missing
                                      // from the saved list. If there are any, the saved partial
                                      // download is stale and is rebuilt from the server list. If
                                      // there are none, the saved list is kept and resumed, even
                                      // when it holds extra files that the server no longer lists.
                                      var except = serverCheckList.Except(lfListOldCheckList);
                                      if(except.Any())
                                      {
                                            loadingFiles = LoadingFileList.LoadFromListUpdateFileShare(ufp);
                                            loadingFiles.UpdateType = ufp.UpdateType;
                                            loadingFiles.Version    = ufp.Version;
                                            loadingFiles.Changelog  = ufp.Changelog;
                                      }
                                  }
                                  if(loadingFiles.IsNeedUpdate)
                                  {
                                      // Only the text controls need the UI thread here. The bar
                                      // setters marshal on their own.
                                      synchronizationContext.Post(new SendOrPostCallback(obj=>
                                      {
                                            rtbxUpdateLog.Text = loadingFiles.Changelog;
                                            lbVersion.Text = loadingFiles.Version;
                                      }),null);
                                      gDIProgressBar.Maximum = loadingFiles.TotalLength;
                                      loadingFiles.StartDownload();
                                  }
                                  else
                                  {
                                      // Nothing needs downloading, so the local list is removed
                                      // and the server package is saved, then the program exits
                                      // through the same mover launch.
                                      loadingFiles.Delete();
                                      loadingFiles.serverUpdateFilePackage.SaveAsXML();
                                      Application.ExitThread();
                                      Application.Exit();
                                      new Thread(() =>
                                      {
                                          Thread.Sleep(1000);
                                          if (loadingFiles.DeleteFiles.Count > 0)
                                              Process.Start("AutoUpdateFileMove.exe",loadingFiles.DeleteFiles.Select(d => d.FileName).Aggregate((d1,d2) => d1 + "|" + d2));
                                          else
                                              Process.Start("AutoUpdateFileMove.exe");
                                      })
                                      {
                                          IsBackground = false
                                      }.Start();
                                  }
                              }
                              break;
                          case SocketPackage.SendClientFilePart :
                              SendClientFilePart sendClientFilePart;
                              if(readBytes.ReadObject(out sendClientFilePart))
                              {
                                  LoadingFileList.LoadingFile lf = loadingFiles.LoadingFiles.FirstOrDefault(l=>l.FileName == sendClientFilePart.FileName);
                                  if(lf != null)
                                  {
                                      // A part is found by its start offset. A part that is
                                      // already marked downloaded is skipped, so repeated data is
                                      // written only once.
                                      LoadingFileList.LoadingFile.FilePart part = lf.FileParts.FirstOrDefault(f=>f.StartPostion == sendClientFilePart.StartPostion);
                                      if(part != null && part.IsDownload == false)
                                      {
                                          // Writes the chunk at its own offset, so parts can
                                          // arrive in any order.
                                          lf.fileStream.Position = sendClientFilePart.StartPostion;
                                          lf.fileStream.Write(sendClientFilePart.FileData,0,sendClientFilePart.Length);
                                          part.IsDownload = true;
                                          // Reports the total bytes loaded across all files, which
                                          // moves the bar through LoadedLengthHandler.
                                          LoadingFileList.OnLoadedLength(loadingFiles.LoadedLength);
                                          // Resets this file's passTime counter each time data
                                          // arrives for it.
                                          lf.passTime = 0;
                                      }
                                  }
                              }
                              break;
                          case SocketPackage.SendClientFilePartDone :
                              SendClientFilePartDone sendClientFilePartDone;
                              if(readBytes.ReadObject(out sendClientFilePartDone))
                              {
                                  LoadingFileList.LoadingFile doneFile = loadingFiles.LoadingFiles.FirstOrDefault(l=>l.FileName == sendClientFilePartDone.FileName);
                                  if(doneFile != null)
                                  {
                                        // The server has finished the current batch for this file,
                                        // so the file asks for its next parts.
                                        doneFile.LoopRequestServerFilePart();
                                        doneFile.passTime = 0;
                                  }                                    
                              }
                              break;
                      }
                      
                 }
            }
        }
        
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // AsynConnect returns a delegate. BeginInvoke runs it on the thread pool, and the
            // callback reads its bool result with EndInvoke.
            var connectResult = updateClient.AsynConnect();
            connectResult.BeginInvoke(iar =>
            {
                if(connectResult.EndInvoke(iar))
                {
                    updateClient.RequestUpdateFilePackage();
                }
                else
                {
                    // The failure is handled on the form's thread, so the message box is owned by
                    // the UI. The program then exits and starts the mover, as the other exit paths
                    // do.
                    this.Invoke(new MethodInvoker(()=>
                    {
                        MessageBox.Show("无法连接服务器");
                        Application.ExitThread();
                        Application.Exit();
                        new Thread(() =>
                        {
                           Thread.Sleep(1000);
                           if (loadingFiles.DeleteFiles.Count > 0)
                               Process.Start("AutoUpdateFileMove.exe",loadingFiles.DeleteFiles.Select(d => d.FileName).Aggregate((d1,d2) => d1 + "|" + d2));
                           else
                               Process.Start("AutoUpdateFileMove.exe");
                        })
                        {
                            IsBackground = false
                        }.Start();
                    }));
                }
            },connectResult);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(Brushes.White,gDIProgressBar.ValueBounds);
            
            // The percentage is rounded to two places, so Value 25 of 200 prints "12.5%".
            float percent = (float)gDIProgressBar.Value/gDIProgressBar.Maximum * 100;
            string drawText = Math.Round(percent,2).ToString() + "%";
            SizeF measureSize = e.Graphics.MeasureString(drawText,Font);
            // The measured text size is used to center the label both ways inside the bar.
            e.Graphics.DrawString(drawText,Font,Brushes.Black,new PointF(gDIProgressBar.Bounds.X + gDIProgressBar.Bounds.Width / 2f - measureSize.Width/2,gDIProgressBar.Bounds.Y + gDIProgressBar.Bounds.Height / 2f - measureSize.Height/2));

        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Persists the list on close so that the field initializer can reload it on the next
            // start.
            loadingFiles.SaveAsXML();
        }
    }
}

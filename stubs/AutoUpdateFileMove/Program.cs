// Stands in for the maker's AutoUpdateFileMove: run in the application folder, it moves the finished
// files of UpdateFiles/ into place and deletes the files named in its argument as "a|b|c".
using System;
using System.IO;
using System.Linq;

namespace AutoUpdateFileMove
{
    static class Program
    {
        static void Main(string[] args)
        {
            string[] files = Directory.Exists("UpdateFiles") ? Directory.GetFiles("UpdateFiles", "*", SearchOption.AllDirectories) : new string[0];
            foreach (string file in files.Where(f => !f.EndsWith(".tmp")))
            {
                string target = file.Substring("UpdateFiles/".Length);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                File.Delete(target);
                File.Move(file, target);
                Console.WriteLine("moved " + target);
            }
            foreach (string name in args.SelectMany(a => a.Split('|')))
            {
                File.Delete(name);
                Console.WriteLine("deleted " + name);
            }
        }
    }
}

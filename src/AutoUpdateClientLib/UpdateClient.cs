/*
 * Returns a deferred connect to the configured ServerIP and ServerPort, yielding Connect's success
 * flag, and sends the update-package request without a body.
 */
using System;
using System.Configuration;
using SocketPackageLib;

namespace AutoUpdateClientLib
{
    public class UpdateClient
    {
        public Func<bool> AsynConnect()
        {
            return () => SocketManager.Client.Connect(ConfigurationManager.AppSettings["ServerIP"], int.Parse(ConfigurationManager.AppSettings["ServerPort"]));
        }

        public void RequestUpdateFilePackage()
        {
            SocketManager.Client.Send((int)SocketPackage.RequestUpdateFilePackage, null);
        }
    }
}

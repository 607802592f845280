/*
 * Appends timestamped lines to log.txt under AppUtils.AppDir, swallowing every error so logging
 * never disturbs the caller.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Renderscripts;
using com.Drabelix.ZoomFI.App.Services;
using Java.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CurrentActivity;
using Plugin.DownloadManager.Abstractions;
using Drabelix.Xamarin.Common.UI;
using Xamarin.Essentials;
using File = Java.IO.File;
using IOException = Java.IO.IOException;
using Stream = System.IO.Stream;

namespace com.Drabelix.ZoomFI.App
{
    public static class LogUtil
    {
        private static readonly bool PathExists = false;
        private static readonly string LogFileName = System.IO.Path.Combine(AppUtils.AppDir, "log.txt");

        static LogUtil()
        {
            try
            {
                // Checked once when the class is first used, so if the folder is missing then,
                // logging stays off for the rest of the process even after it is created.
                PathExists = System.IO.Directory.Exists(AppUtils.AppDir);
            }
            catch
            {
                PathExists = false;
            }
        }

        public static void Log(string logMessage)
        {
            try
            {
                if (!PathExists)
                {
                    return;
                }

                // Each call opens, appends one line stamped with local time to the millisecond,
                // and closes the file.
                System.IO.File.AppendAllLines(LogFileName,
                    new[]
                        {string.Format("{0:dd/MM/yyyy HH:mm:ss.fff}: {1}", System.DateTime.Now, logMessage)});
            }
            catch
            {
            }
        }
    }
}

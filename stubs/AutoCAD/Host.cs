/*
 * Stand-in for the AutoCAD host program: NETLOAD's part only. Each DLL path on the command line is
 * loaded through ExtensionLoader; at exit, each module that was initialized is terminated.
 */
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            foreach (string path in args)
            {
                try { ExtensionLoader.Load(path); }
                catch (System.Exception ex) { Console.WriteLine("NETLOAD 失败: " + path + " - " + ex.Message); }
            }
            Console.WriteLine();
            foreach (var app in ExtensionLoader.Initialized) app.Terminate();
        }
    }
}

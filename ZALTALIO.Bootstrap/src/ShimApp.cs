/*
 * Brings up the main tools module from the shim's own folder and logs each attempt. Initialize
 * records the shim's folder in shared state, hooks the assembly resolver and then loads the
 * module: first through ExtensionLoader, then through a plain LoadFrom if the module is still not
 * registered. The resolver and the log both read that folder, so it must be set before either
 * runs. Any failure is written to the log and shown on the command line instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace ZALTALIO.Bootstrap
{
    /// <summary>
    /// 图量大师 —— 启动壳。负责把主模块 <c>joinLineReserve.dll</c> 拉起来。
    ///
    /// 加载流程：
    ///   ① 在壳本身挂接 AssemblyResolve：从壳所在目录按需解析依赖程序集；
    ///   ② 主模块尚未加载时调用 ExtensionLoader.Load；
    ///   ③ 若 ExtensionLoader 仍未登记主模块，回退到 Assembly.LoadFrom。
    ///
    /// 注意：Initialize() 可能被多次调用，需幂等（_started 守卫）。
    /// </summary>
    public class ShimApp : IExtensionApplication
    {
        /// <summary>主模块文件名。</summary>
        private const string MainDllName = "joinLineReserve.dll";

        /// <summary>
        /// The shim's folder, or null when its location can't be read; the resolver, the main path
        /// and the log path all depend on it.
        /// </summary>
        private static string _myDir;
        private static bool _started;

        public void Initialize()
        {
            // The guard is set before any work, so a failed load is never retried in the same
            // session.
            if (_started) return;
            _started = true;

            _myDir = SafeDirOf(typeof(ShimApp).Assembly);

            // The resolver is hooked before loading, so the main module's dependencies can be
            // found while it loads.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            // When the folder is null, this falls back to the bare file name, which is relative to
            // the current directory.
            string mainPath = Path.Combine(_myDir ?? string.Empty, MainDllName);
            LogFresh("[shim] Initialize 进入  dir=" + _myDir + "  目标=" + mainPath);

            try
            {
                // A missing file goes straight to the catch, so it is logged and reported like any
                // other load failure.
                if (!File.Exists(mainPath)) throw new FileNotFoundException("主模块文件不存在: " + mainPath, MainDllName);

                // ② 未加载时才通过 ExtensionLoader 加载
                if (!IsAlreadyLoaded(mainPath))
                    ExtensionLoader.Load(mainPath);

                // ③ 兜底：ExtensionLoader 未登记时改用 Assembly.LoadFrom
                if (!IsAlreadyLoaded(mainPath))
                {
                    Assembly.LoadFrom(mainPath);
                    LogAppend("[shim] 注意：Assembly.LoadFrom 成功但 ExtensionLoader 未注册，命令可能缺失");
                }
                LogAppend("[shim] 主模块加载成功 ✓");
            }
            catch (System.Exception ex)
            {
                // The log gets the full exception with its stack; the user sees only the message
                // and the log path.
                LogAppend("[shim] 主模块加载失败 ✗" + Environment.NewLine + ex.ToString());
                TryTellUser("[图量大师] 主模块加载失败：" + ex.Message + "（详情见 " + ShimLogPath() + "）");
            }
        }

        public void Terminate() { }

        /// <summary>
        /// 请求方程序集未知时，允许从壳目录解析的程序集名。
        /// </summary>
        private static readonly HashSet<string> OwnAssemblyNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "joinLineReserve",
                "RegionToolkit.Logic",
                "PelnoLin.Auth",
            };

        /// <summary>
        /// AssemblyResolve 回调：从壳所在目录按需解析程序集。
        /// RequestingAssembly 须落在壳目录；请求方未知时只解析 OwnAssemblyNames 中的名称。
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // Satellite resource requests are never served from the folder.
                if (string.IsNullOrEmpty(name) || name.EndsWith(".resources")) return null;

                Assembly req = args.RequestingAssembly;
                if (req != null)
                {
                    // A requester outside the shim's folder is refused, and so is every requester
                    // when the folder is null.
                    if (!PathEquals(SafeDirOf(req), _myDir)) return null;
                }
                else
                {
                    if (!OwnAssemblyNames.Contains(name)) return null;
                }

                string candidate = Path.Combine(_myDir ?? string.Empty, name + ".dll");
                // Only an exact "name.dll" in the folder is used, and its version is not compared
                // with the one requested.
                if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
                return null;
            }
            catch { return null; }
        }

        // ==================== 诊断与用户提示（壳自身，不依赖主模块） ====================

        private static string ShimLogPath()
        {
            // Without a known folder, the log goes to the temp directory.
            return Path.Combine(string.IsNullOrEmpty(_myDir) ? Path.GetTempPath() : _myDir, "zaltalio_shim.log");
        }

        private static string Stamp(string msg)
        {
            return "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + msg + Environment.NewLine;
        }

        /// <summary>覆盖写入日志，开始新一轮记录。</summary>
        private static void LogFresh(string msg)
        {
            // Only Initialize calls this, so the log keeps just the latest run; a write failure is
            // ignored so it can't stop the load.
            try { File.WriteAllText(ShimLogPath(), Stamp(msg)); } catch { }
        }

        /// <summary>追加方式记录诊断详情。</summary>
        private static void LogAppend(string msg)
        {
            try { File.AppendAllText(ShimLogPath(), Stamp(msg)); } catch { }
        }

        /// <summary>
        /// 向当前活动文档的命令行输出一行提示。
        /// </summary>
        private static void TryTellUser(string msg)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
                if (doc == null) return;
                // The leading newline puts the message on a line of its own.
                doc.Editor?.WriteMessage("\n" + msg);
            }
            catch { /* NETLOAD 极早期编辑器可能尚未就绪，安静失败即可 */ }
        }

        private static bool IsAlreadyLoaded(string path)
        {
            // Any error counts as "not loaded", which leads to another load attempt.
            try { return ExtensionLoader.IsLoaded(path); }
            catch { return false; }
        }

        private static string SafeDirOf(Assembly asm)
        {
            try { return Path.GetDirectoryName(asm.Location); }
            catch { return null; }
        }

        /// <summary>路径等值比较：统一 GetFullPath 再 OrdinalIgnoreCase，兼容大小写与正反斜杠。</summary>
        private static bool PathEquals(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // Full paths use backslashes, so "C:/Tools/" and "c:\tools" both end up without a
                // trailing slash and compare equal.
                string fa = Path.GetFullPath(a).TrimEnd('\\');
                string fb = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}

/*
 * Loads a copy of the bootstrap shim from a temp folder of the test's own through ExtensionLoader,
 * inside a named AssemblyLoadContext, then checks the shim's log file and captured console text.
 * One test leaves joinLineReserve.dll out and expects a logged FileNotFoundException and a shown
 * message. It then shows that a second Initialize writes no log. The other test compiles a
 * dependency and a main module into the folder with Roslyn, so the main module can only find its
 * dependency there.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Autodesk.AutoCAD.Runtime;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

namespace ZALTALIO.Bootstrap.Tests
{
    /// <summary>
    /// The shim as the stand-in host loads it: a copy in a folder of the test's own, loaded through
    /// ExtensionLoader in a load context of its own, so each test has a fresh ShimApp.
    /// </summary>
    public class ShimTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own GUID-named
        /// folder, shim copy and log.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "shim-tests", Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The tests expect the shim to write its log next to its copy, not in the test output
        /// folder.
        /// </summary>
        private string LogPath => Path.Combine(_dir, "zaltalio_shim.log");

        /// <summary>NETLOADs the shim's copy and returns what it wrote on the command line.</summary>
        private string Netload(AssemblyLoadContext context)
        {
            string shim = Path.Combine(_dir, "ZALTALIO.Bootstrap.dll");
            // File.Copy throws if the target already exists, so Netload can run only once per
            // test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "ZALTALIO.Bootstrap.dll"), shim);
            var commandLine = new StringWriter();
            var stdout = Console.Out;
            // The main module's Editor.WriteMessage output is expected on Console.Out here, so
            // swapping the writer captures the command-line text. The finally restores the old
            // writer even if loading throws.
            Console.SetOut(commandLine);
            try
            {
                // While the scope is open, loads that use the contextual reflection context, such
                // as Assembly.Load by name, resolve into this context.
                using (context.EnterContextualReflection()) ExtensionLoader.Load(shim);
            }
            finally { Console.SetOut(stdout); }
            return commandLine.ToString();
        }

        /// <summary>Compiles test data: a small module, against the platform, the stand-in and the folder's DLLs.</summary>
        private void Compile(string assemblyName, string fileName, string source)
        {
            // The references are every trusted platform assembly plus every DLL already in the
            // folder. That lets a module compiled later reference one compiled earlier.
            var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(Directory.GetFiles(_dir, "*.dll"))
                .Select(path => MetadataReference.CreateFromFile(path));
            var result = CSharpCompilation.Create(assemblyName, new[] { CSharpSyntaxTree.ParseText(source) }, references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)).Emit(Path.Combine(_dir, fileName));
            // If emitting fails, the diagnostics become the failure message.
            Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
        }

        [Fact]
        public void MissingMainModuleIsLoggedAndShownAndASecondInitializeDoesNothing()
        {
            var context = new AssemblyLoadContext("missing-main");
            string commandLine = Netload(context);
            string log = File.ReadAllText(LogPath);
            Assert.Contains("[shim] 主模块加载失败 ✗", log);
            Assert.Contains("System.IO.FileNotFoundException", log);
            // The message must name joinLineReserve.dll inside the shim's own folder, which shows
            // that the shim looks for the main module beside itself.
            Assert.Contains("主模块加载失败：主模块文件不存在: " + Path.Combine(_dir, "joinLineReserve.dll"), commandLine);

            // Deleting the log makes any write by the second Initialize show up as the file
            // reappearing.
            File.Delete(LogPath);
            // Single holds because only the shim was loaded into this context.
            var shimApp = context.Assemblies.Single().GetType("ZALTALIO.Bootstrap.ShimApp");
            ((IExtensionApplication)Activator.CreateInstance(shimApp)).Initialize();
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void MainModuleLoadsThroughExtensionLoaderWithADependencyOnlyTheShimFolderHolds()
        {
            // The dependency is compiled first so that the main module's compilation finds it
            // among the folder's DLLs.
            Compile("ShimTestDependency", "ShimTestDependency.dll",
                "public static class Dependency { public static string Text => \"dependency from the shim folder\"; }");
            Compile("ShimTestMainModule", "joinLineReserve.dll",
                @"public class MainModule : Autodesk.AutoCAD.Runtime.IExtensionApplication
                {
                    public void Initialize()
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Dependency.Text);
                    }
                    public void Terminate() { }
                }");

            string commandLine = Netload(new AssemblyLoadContext("with-main"));
            // An exact match shows that the captured text is only the dependency's string, with no
            // other console output.
            Assert.Equal("dependency from the shim folder", commandLine);
            Assert.True(ExtensionLoader.IsLoaded(Path.Combine(_dir, "joinLineReserve.dll")));
            string log = File.ReadAllText(LogPath);
            // The log must not mention Assembly.LoadFrom, and its last line must be the success
            // line.
            Assert.DoesNotContain("Assembly.LoadFrom", log);
            Assert.EndsWith("[shim] 主模块加载成功 ✓" + Environment.NewLine, log);
        }
    }
}

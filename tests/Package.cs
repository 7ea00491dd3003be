/*
 * Builds a package folder for one test and runs the tool's executables on it under mono. The
 * folder is the working directory, and SP_STANDIN_ROOT is set to its site subfolder, so each
 * Package has its own site. Site maps a path to its place under site/localhost/sites/example.
 * Actions returns the site-collection action store's text, or an empty string before any action
 * exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SP.Fenvevan.Tests
{
    /// <summary>A copy of example/ in a fresh temp folder, whose stand-in site lives in its site/ folder.</summary>
    class Package
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sp-fenvevan-tests", Guid.NewGuid().ToString("N"));

        public Package()
        {
            var example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example"));
            // Substring drops the example path and its separator, leaving a relative path such as
            // files/SiteAssets/js/app.js.
            foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
                Write(file.Substring(example.Length + 1), File.ReadAllText(file));
        }

        public string Site(string path = "") => Path.Combine(Dir, "site/localhost/sites/example", path);

        public string Actions() => File.Exists(Site("_vti_pvt/site-actions.xml")) ? File.ReadAllText(Site("_vti_pvt/site-actions.xml")) : "";

        public void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, path)));
            File.WriteAllText(Path.Combine(Dir, path), text);
        }

        public (int Code, string Output) Run(string exe, params string[] args)
        {
            // Every argument, with the exe path first, is wrapped in double quotes so that one
            // containing spaces stays a single argument.
            var start = new ProcessStartInfo("mono", "\"" + string.Join("\" \"", args.Prepend(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe))) + "\"")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["SP_STANDIN_ROOT"] = Path.Combine(Dir, "site");
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public (int Code, string Output) Cmd(params string[] args) => Run("SP.Fenvevan.Cmd.exe", args);

        public (int Code, string Output) Provsioning(params string[] args) => Run("Provsioning.exe", args);
    }
}

/*
 * Maps the command-line verbs deploy, preview, uninstall and init onto static methods, which
 * CmdLine<Program>.Execute picks by name. Deploy and preview share ExecuteDeploy and differ only
 * in the preview flag. ExecuteDeploy loads a package configuration, validates it, syncs files and
 * then injects scripts through one PackageManager. Uninstall loads the same configuration and
 * calls PackageManager.Uninstall. Both paths end in WriteOperationSummary, which prints the
 * operations the manager recorded with counts and elapsed time, while init only writes a starting
 * configuration file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using CmdLineLib;
using CmdLineLib.Attributes;
using SP.Fenvevan.Core;
using SP.Fenvevan.Core.Models;

namespace Provsioning
{
    class Program
    {
        /// <summary>
        /// The quiet flag goes on the static LogManager before the LogBlock is created, so it
        /// covers everything logged inside the block, and nothing here resets it afterwards.
        /// </summary>
        [CmdLineMethod("deploy")]
        public static void Deploy(string config, bool skipInject, bool skipUpload, bool force, bool skipFilenameValidation, bool quiet, bool enterKey)
        {
            if (quiet)
            {
                LogManager.Quiet = true;
            }

            using (new LogBlock("Deploy"))
            {
                // Passing false for preview makes this the run that actually applies changes.
                ExecuteDeploy(config, skipInject, skipUpload, false, force, skipFilenameValidation, enterKey);
            }

        }

        [CmdLineMethod("uninstall")]
        public static void Uninstall(string config, bool quiet, bool enterKey, bool preview)
        {
            if (quiet)
            {
                LogManager.Quiet = true;
            }
            using (new LogBlock("Uninstall"))
            {
                // The preview flag decides whether the header and summary say Preview and whether
                // operations are listed.
                ExecuteUninstall(config, quiet, preview, enterKey);

            }

        }

        [CmdLineMethod("preview")]
        public static void Preview(string config, bool skipInject, bool skipUpload, bool force, bool skipFilenameValidation, bool quiet, bool enterKey)
        {
            if (quiet)
            {
                LogManager.Quiet = true;
            }
            using (new LogBlock("Preview (no changes will be made)"))
            {

                // Same path as Deploy with preview set to true, so ExecuteDeploy marks the manager
                // as preview and the summary lists every identified operation.
                ExecuteDeploy(config, skipInject, skipUpload, true, force, skipFilenameValidation, enterKey);

            }

        }

        /// <summary>
        /// The package name is the last folder of packageFolder, so "C:\pkgs\intranet" gives
        /// "intranet". Url is left empty, and a single injection element with no scripts is
        /// created, its SiteCollection taken from the site flag.
        /// </summary>
        [CmdLineMethod("init")]
        public static void Init(string config, string packageFolder, bool site, string username, string password, string domain)
        {
            var pc = new PackageConfiguration()
            {
                Name = new DirectoryInfo(packageFolder).Name,
                TargetSite = new PackageConfigurationTargetSite() { Domain = domain, Password = password, Url = "", Username = username },
                SourceRootPath = packageFolder,
                Injection = new List<PackageConfigurationInjectionElement>()
                {
                    new PackageConfigurationInjectionElement() { SiteCollection = site, Scripts = new List<PackageConfiguationInjectionScript>() }
                }
            };
            // The extension check ignores case, so "pkg.JSON" is saved as JSON and any other name,
            // including one with no extension, is saved as XML.
            if (config.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                pc.SaveJSON(config);
            else
                pc.SaveXML(config);


        }




        static void Main(string[] args)
        {
            var config2 = new PackageConfiguration()
            {
                Name = "sp-fenvevan.test",
                TargetSite = new PackageConfigurationTargetSite()
                {
                    Domain = "EXAMPLEDOM",
                    Password = "<password>",
                    Url = "https://admin.intranet.example/",
                    Username = "administrator"
                },
                SourceRootPath = "files",
                Injection = new List<PackageConfigurationInjectionElement>()
                {
                    new PackageConfigurationInjectionElement()
                    {
                        SiteCollection = true,
                        Scripts = new List<PackageConfiguationInjectionScript>()
                        {
                            new PackageConfiguationInjectionScript()
                            {
                                Name = "m",
                                Sequence = 5
                            }
       }
                    }
                }


            };

            // Dispatches args to the CmdLineMethod-tagged method whose verb matches.
            CmdLine<Program>.Execute(args, null);
        }

        private static void ExecuteUninstall(string config, bool quiet, bool preview, bool enterKey)
        {
            var sett = PackageConfiguration.Load(config);
            // When loading yields null, no work is done and no summary is printed, but the Enter
            // prompt below still runs.
            if (sett != null)
            {
                // "Preview " is joined into the string before formatting, so only the placeholders
                // are filled: the time as 24-hour HH:mm:ss and the config path.
                Console.WriteLine(string.Format(@"[{0}] 1>------ Uninstall " + (preview ? "Preview " : "") + "started using {1}------", DateTime.Now.ToString("HH:mm:ss"), config));
                Stopwatch sw = new Stopwatch();
                sw.Start();
                var pm = new PackageManager(sett);
                // Preview is set on the manager and also passed to Uninstall.
                pm.Preview = preview;
                pm.Uninstall(preview);
                // The stopwatch is handed over still running; WriteOperationSummary stops it.
                WriteOperationSummary(sw, preview, pm.GetOperations());



            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        private static void ExecuteDeploy(string config, bool skipInject, bool skipUpload, bool preview, bool force, bool skipFilenameValidation, bool enterKey)
        {
            var sett = PackageConfiguration.Load(config);
            if (sett != null)
            {
                Console.WriteLine(string.Format(@"sp-fenvevan> ------ Deploy " + (preview ? "Preview " : "") + "started using {0} ------", config));
                Stopwatch sw = new Stopwatch();
                sw.Start();
                var pm = new PackageManager(sett);
                pm.Preview = preview;

                // A package that fails validation gets no sync, no injection and no summary.
                if (pm.ValidatePackage())
                {
                    if (!skipUpload)
                    {
                        // Files are synced before scripts are injected.
                        pm.SyncFiles(force, skipFilenameValidation, preview);
                    }
                    else
                    {
                        Console.WriteLine("sp-fenvevan> Skipping FileSync operations (/skipUpload)");
                    }

                    // Injection is decided separately, so it still runs when the upload was
                    // skipped.
                    if (!skipInject)
                    {
                        pm.InjectFiles(force, preview);
                    }
                    else
                    {
                        Console.WriteLine("sp-fenvevan> Skipping CustomAction operations (/skipInject)");

                    }

                    WriteOperationSummary(sw, preview, pm.GetOperations());



                }
            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Reverses the list it is given in place, then, in preview, lists deletes, uploads,
        /// injections and removals as four groups, each in reverse recording order. Operations of
        /// any other type are neither listed nor counted.
        /// </summary>
        private static void WriteOperationSummary(Stopwatch sw, bool preview, List<PackageOperation> ops)
        {

            ops.Reverse();
            if (preview)
            {
                using (var block = new LogBlock("Listing identified operations"))
                {
                    foreach (var i in ops.Where(x => x.Type == PackageOperation.Types.FileDelete))
                    {
                        block.Info("sp-fenvevan> DELETE file " + i.FileName);
                    }

                    foreach (var i in ops.Where(x => x.Type == PackageOperation.Types.FileUpload))
                    {
                        block.Info("`UPLOAD` file " + i.FileName + " " + i.Message + " to '" + i.SiteName + "'");
                    }
                    foreach (var i in ops.Where(x => x.Type == PackageOperation.Types.CreateCustomAction))
                    {
                        block.Info("«INJECT« script " + i.FileName + " on " + i.SiteName + " " + i.Message);
                    }

                    foreach (var i in ops.Where(x => x.Type == PackageOperation.Types.RemoveCustomAction))
                    {
                        block.Info("«UNINJECT« script " + i.FileName + " " + i.SiteName + " " + i.Message);
                    }
                }
            }

            // Each total counts one operation type, so 3 uploads and 1 delete print as "3 files
            // uploaded, 1 files deleted".
            var totalUploads = ops.Count(c => c.Type == PackageOperation.Types.FileUpload);
            var totalDel = ops.Count(c => c.Type == PackageOperation.Types.FileDelete);
            var totalInj = ops.Count(c => c.Type == PackageOperation.Types.CreateCustomAction);
            var totalRemoveInj = ops.Count(c => c.Type == PackageOperation.Types.RemoveCustomAction);

            Console.WriteLine();
            Console.WriteLine();
            // The watch stops only after the listing, so the elapsed time includes it.
            sw.Stop();
            // The elapsed time is placeholder {6} even though it appears second, and the query
            // count comes from SharePointManager's static total.
            Console.WriteLine(string.Format(@"sp-fenvevan> ========== {0} completed after {6}. {1} files uploaded, {2} files deleted, {3} injections, {4} removed injections - {5} queries executed ==========", (preview ? "Preview" : "Deploy"), totalUploads, totalDel, totalInj, totalRemoveInj, SharePointManager.GetTotalQueries(), sw.Elapsed));
        }
    }
}

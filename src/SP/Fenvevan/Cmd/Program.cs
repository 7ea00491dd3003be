/*
 * Command-line entry point: Main hands the arguments to CmdLine<Program>.Execute, which runs one
 * of the static methods marked with CmdLineMethod ("install", "analyze", "uninstall", "features"
 * or "copyconfig"). Every verb except copyconfig first redirects the log file, then calls a
 * matching Execute method. That method loads a PackageConfiguration, builds a PackageManager,
 * applies the preview and soothing settings, runs the operation and, except for analyze, logs a
 * summary of the recorded operations. The static ExitCode is what the process exits with, and Main
 * replaces it with a fixed nonzero value when any exception escapes. With enterKey set, each run
 * waits for Enter before returning.
 */
using CmdLineLib;
using CmdLineLib.Attributes;
using SP.Fenvevan.Core;
using SP.Fenvevan.Core.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

public class _Sites
{
    public string SiteName { get; set; }

    public string siteUrl { get; set; }
}

namespace SP.Fenvevan.Cmd
{
    class Program
    {
        /// <summary>
        /// Passed to Environment.Exit at the end of Main; it stays 0 unless an exception reaches
        /// Main's catch block.
        /// </summary>
        public static int ExitCode = 0;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Parameters with defaults are optional switches. A soothing value of 0 or less leaves the
        /// manager's own SoothingMs untouched. The call below passes preview before force because
        /// ExecuteInstall declares them in that order.
        /// </summary>
        [CmdLineMethod("install")]
        public static void Install(
            string config,
            bool skipInject,
            bool skipUpload,
            bool force,
            bool skipFilenameValidation,
            bool quiet,
            bool preview,
            bool enterKey,
            int soothing = 0,
            String logFile = ""
            )
        {
            SetLogFile(logFile);
            ExecuteInstall(config, skipInject, skipUpload, preview, force, skipFilenameValidation, enterKey, soothing);            
        }

        [CmdLineMethod("analyze")]
        public static void Analyze(
            string config,
            string filename,
            bool enterKey,
            int soothing = 0,
            String logFile = ""
            )
        {
            SetLogFile(logFile);
            ExecuteAnalysis(config, filename, enterKey, soothing);
        }

        /// <summary>
        /// The call below passes preview before enterKey to match ExecuteUninstall's parameter
        /// order.
        /// </summary>
        [CmdLineMethod("uninstall")]
        public static void Uninstall(
            string config,
            bool purge,
            bool enterKey,
            bool preview,
            int soothing = 0,
            String logFile = ""
            )
        {
            SetLogFile(logFile);
            ExecuteUninstall(config, purge, preview, enterKey, soothing);
        }

        [CmdLineMethod("features")]
        public static void Features(
            string config,            
            bool enterKey,
            bool preview,
            int soothing = 0,
            String logFile = ""
            )
        {
            SetLogFile(logFile);
            ExecuteFeatures(config, preview, enterKey, soothing);
        }

        /// <summary>
        /// Converts a configuration by loading it and saving it again in the chosen format, without
        /// touching the log file. The checks run format, then filename, then config, so with
        /// several bad arguments the error reports the format. The comparison is case-sensitive, so
        /// "XML" is rejected.
        /// </summary>
        [CmdLineMethod("copyconfig")]
        public static void CopyConfig(
            string config,
            string filename,
            string format
            )
        {
            if (format != "xml" && format != "json")
                throw new SPFenvevanException("/format must be xml or json");
            
            if (String.IsNullOrEmpty(filename))
                throw new SPFenvevanException("/filename must be specified");

            if (String.IsNullOrEmpty(config))
                throw new SPFenvevanException("/config must be specified");

            var pc = PackageConfiguration.Load(config);
            if (pc == null)
                throw new SPFenvevanException("/config could not be loaded");

            if (format == "xml")
                pc.SaveXML(filename);
            else
                pc.SaveJSON(filename);
        }

        /// <summary>
        /// An empty name keeps the log targets as configured. Surrounding double quotes are
        /// trimmed, so "\"logs\\run.log\"" becomes logs\run.log, which GetFullPath then resolves
        /// against the current directory. The path is only applied if a target named "FileTarget"
        /// exists, and a rule for all levels and all loggers is added to it. Any failure is logged
        /// at Info and swallowed, so a bad path never stops the command.
        /// </summary>
        private static void SetLogFile(string Filename)
        {
            if (String.IsNullOrEmpty(Filename)) return;

            Filename = Filename.Trim(new char[] { '"' });
            try
            {
                var target = NLog.LogManager.Configuration.AllTargets.FirstOrDefault(t => t.Name == "FileTarget") as NLog.Targets.FileTarget;
                if (target != null)
                {
                    target.FileName = System.IO.Path.GetFullPath(Filename);
                    NLog.LogManager.Configuration.AddRuleForAllLevels(target, "*");
                }
                // Makes loggers that were already created, such as the static one above, pick up
                // the changed rules.
                NLog.LogManager.ReconfigExistingLoggers();
                NLog.LogManager.Configuration.Reload();
            }
            catch (Exception ex)
            {
                logger.Info("Error occured when setting log file to " + Filename + " " + ex.Message);
            }
        }

        /// <summary>
        /// The arguments are traced before dispatch, so the command line is logged even when
        /// parsing fails.
        /// </summary>
        static void Main(string[] args)
        {
            logger.Trace("Started " + String.Join(" ", args));
            try
            {
                CmdLine<Program>.Execute(args);
            }
            catch (Exception ex)
            {
                // Unwraps only one level, so an SPFenvevanException nested one level inside
                // another exception still has its own message logged.
                if (ex is SPFenvevanException)
                    logger.Error(ex, "An application error occured: " + ex.Message);
                else if (ex.InnerException != null && ex.InnerException is SPFenvevanException)
                    logger.Error(ex, "An application error occured: " + ex.InnerException.Message); 
                else
                    logger.Error(ex, "An application error occured");

                // Every kind of failure gets the same code; callers cannot tell the failures apart
                // by exit code.
                ExitCode = 13816;
            }
            // Exit is reached on both paths, so the process ends here with the current ExitCode.
            Environment.Exit(ExitCode);
        }

        /// <summary>
        /// If the configuration fails to load, nothing runs and nothing is printed, but the Enter
        /// prompt is still shown. Preview is set on the manager and is also passed to
        /// DisableEnableFeatures.
        /// </summary>
        static void ExecuteFeatures(
            string config,
            bool preview,
            bool enterKey,
            int soothing
            )
        {
            var pc = PackageConfiguration.Load(config);
            if (pc != null)
            {
                Console.WriteLine("------ Ensure Features " + (preview ? "Preview " : "") + "started using " + config + "------");

                // Started before the manager is constructed, so the reported time includes
                // construction.
                Stopwatch sw = new Stopwatch();
                sw.Start();

                var mgr = new PackageManager(pc);
                mgr.Preview = preview;
                if (soothing > 0)
                    mgr.SoothingMs = soothing;
                
                mgr.DisableEnableFeatures(preview);
                WriteOperationSummary(sw, preview, mgr.GetOperations());
            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Creates the analysis written to filename. No stopwatch or operation summary is used, and
        /// there is no preview mode.
        /// </summary>
        static void ExecuteAnalysis(
            string config,
            string filename,
            bool enterKey,
            int soothing
            )
        {
            var pc = PackageConfiguration.Load(config);
            if (pc != null)
            {
                Console.WriteLine("------ Creating analysis started using " + config + "------");

                var mgr = new PackageManager(pc);
                if (soothing > 0)
                    mgr.SoothingMs = soothing;
                
                mgr.CreateAnalysis(filename);
            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Same flow as ExecuteFeatures, except that purge is forwarded to Uninstall together with
        /// preview.
        /// </summary>
        static void ExecuteUninstall(
            string config,
            bool purge,            
            bool preview,
            bool enterKey,
            int soothing
            )
        {
            var pc = PackageConfiguration.Load(config);
            if (pc != null)
            {
                Console.WriteLine("------ Uninstall " + (preview ? "Preview " : "") + "started using " + config + "------");

                Stopwatch sw = new Stopwatch();
                sw.Start();

                var mgr = new PackageManager(pc);
                mgr.Preview = preview;
                if (soothing > 0)
                    mgr.SoothingMs = soothing;
                mgr.Uninstall(preview, purge);

                WriteOperationSummary(sw, preview, mgr.GetOperations());
            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// The order is validate, then sync files, then inject custom actions. The soothing value
        /// is applied but is not among the traced parameters.
        /// </summary>
        static void ExecuteInstall(
            string config,
            bool skipInject,
            bool skipUpload,
            bool preview,
            bool force,
            bool skipFilenameValidation,
            bool enterKey,
            int soothing
        )        
        {
            logger.Trace("Install " + (preview ? " Preview" : ""));
            logger.Trace($" config: {config}");
            logger.Trace($" skipInject: {skipInject}");
            logger.Trace($" skipUpload: {skipUpload}");
            logger.Trace($" preview: {preview}");
            logger.Trace($" force: {force}");
            logger.Trace($" skipFilenameValidation: {skipFilenameValidation}");
            logger.Trace($" enterKey: {enterKey}");

            var pc = PackageConfiguration.Load(config);
            if (pc != null)
            {
                logger.Info("------ Install " +(preview ? "Preview " : "") + "started using " + config + " ------");

                Stopwatch sw = new Stopwatch();
                sw.Start();

                var mgr = new PackageManager(pc);
                mgr.Preview = preview;
                if (soothing > 0)
                    mgr.SoothingMs = soothing;

                // If validation fails, no operations run and no summary is written. ExitCode stays
                // 0 unless validation throws.
                if (mgr.ValidatePackage())
                {
                    if (!skipUpload)
                        mgr.SyncFiles(force, skipFilenameValidation, preview);
                    else
                        logger.Info("Skipping FileSync operations (/skipUpload)");

                    // Injection runs after the file sync, so it sees the sync's effects, and it
                    // can run even when the upload step was skipped.
                    if (!skipInject)
                        mgr.InjectFiles(force, preview);
                    else
                        logger.Info("Skipping CustomAction operations (/skipInject)");

                    WriteOperationSummary(sw, preview, mgr.GetOperations());
                }
            }

            if (enterKey)
            {
                Console.WriteLine("\n\n\nPress Enter to exit.");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Counts the six known operation types and lists only the nonzero counts, joined by ". ".
        /// For example, 3 uploads and 1 created action give "3 files uploaded. 1 CustomActions
        /// created". Operations of any other type are not reported.
        /// </summary>
        private static void WriteOperationSummary(Stopwatch sw, bool preview, List<PackageOperation> ops)
        {
            int uploads = ops.Count(c => c.Type == PackageOperation.Types.FileUpload);
            int deletes = ops.Count(c => c.Type == PackageOperation.Types.FileDelete);
            int createCAs = ops.Count(c => c.Type == PackageOperation.Types.CreateCustomAction);
            int removeCAs = ops.Count(c => c.Type == PackageOperation.Types.RemoveCustomAction);
            int enableFeatures = ops.Count(c => c.Type == PackageOperation.Types.EnableFeature);
            int disableFeatures = ops.Count(c => c.Type == PackageOperation.Types.DisableFeature);

            List<String> opSummary = new List<string>();
            if (uploads > 0)
                opSummary.Add($"{uploads} files uploaded");
            if (deletes > 0)
                opSummary.Add($"{deletes} files deleted");

            if (createCAs > 0)
                opSummary.Add($"{createCAs} CustomActions created");
            if (removeCAs > 0)
                opSummary.Add($"{removeCAs} CustomActions removed");

            if (enableFeatures > 0)
                opSummary.Add($"{enableFeatures} Features activated");

            if (disableFeatures > 0)
                opSummary.Add($"{disableFeatures} Features deactivated");


            // Stopped only after counting, so the elapsed time also covers the summary work.
            sw.Stop();

            // If every count was zero, the list part is empty and the line reads "...completed
            // after 00:00:05.1234567.  - N queries executed".
            logger.Info($"========== {(preview?"Preview":"Operation")} completed after {sw.Elapsed}. {String.Join(". ", opSummary)} - {SharePointManager.GetTotalQueries()} queries executed ==========");
        }
    }
}

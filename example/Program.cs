// Example host: a stand-in for the host program that loads plug-ins. It does the host's part
// and no more: it loads the IPTPlugin exports of the DLLs in the plug-in folder with MEF, starts
// them, asks for jobs with a rising job id and reports each job back as completed.
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Threading;
using PTPluginInterface;

namespace ExampleHost
{
    class Program
    {
        static void Main()
        {
            var pluginFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PTI\\PTLab\\Plugins";
            Directory.CreateDirectory(pluginFolder);

            var container = new CompositionContainer(new DirectoryCatalog(pluginFolder));
            var plugins = container.GetExportedValues<IPTPlugin>();
            foreach (var plugin in plugins)
            {
                Console.WriteLine("Loaded {0} {1} by {2}: {3}", plugin.Name, plugin.Version, plugin.Author, plugin.Description);
                Console.WriteLine("  Path: " + plugin.Path);
                plugin.StartPlugin();
            }

            Console.WriteLine("Asking for jobs; press Enter to stop.");
            var enter = new Thread(() => Console.ReadLine());
            enter.Start();
            var jobId = 1;
            while (enter.IsAlive)
            {
                foreach (var plugin in plugins)
                {
                    var job = plugin.GetNextJob(jobId.ToString());
                    if (job == null)
                    {
                        continue;
                    }
                    jobId++;
                    Console.WriteLine("Job {0}: {1} (from {2})", job.JobName, job.JobData, job.PluginData);

                    var status = container.GetExportedValue<IPTPluginJobStatus>();
                    status.JobName = job.JobName;
                    status.JobState = "CompletedSuccessfully";
                    plugin.ReportJobStatus(status);
                }
                Thread.Sleep(1000);
            }

            foreach (var plugin in plugins)
            {
                plugin.StopPlugin();
            }
        }
    }
}

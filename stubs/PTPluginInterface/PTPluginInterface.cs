// Stand-in for the host program's interface assembly, which no registry serves: only the
// interfaces and enums, with the members that the plug-in in src/ implements or uses.
namespace PTPluginInterface
{
    public enum PTJobType
    {
        png
    }

    public enum PTSystemStatus
    {
    }

    public interface IPTPlugin
    {
        string Name { get; }
        string Path { get; }
        string Description { get; }
        string Author { get; }
        string Version { get; }
        void StartPlugin();
        void StopPlugin();
        IPTPluginJob GetNextJob(string jobID);
        void ReportJobStatus(IPTPluginJobStatus status);
        void ReportSystemStatus(IPTPluginSystemStatus status);
    }

    public interface IPTPluginJob
    {
        PTJobType JobType { get; set; }
        string JobData { get; set; }
        string JobName { get; set; }
        string PluginFrom { get; set; }
        string PluginData { get; set; }
    }

    public interface IPTPluginJobStatus
    {
        string JobName { get; set; }
        string PluginFrom { get; set; }
        int Error { get; set; }
        string JobState { get; set; }
        string StatusString { get; set; }
    }

    public interface IPTPluginSystemStatus
    {
        int StockRemaining { get; set; }
        int InkRemaining { get; set; }
        int Error { get; set; }
        PTSystemStatus Status { get; set; }
    }
}

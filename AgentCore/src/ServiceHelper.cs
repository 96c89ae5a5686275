/*
 * Manages a Windows service named "Agent" through the service control manager. Start and stop
 * first confirm the service exists by enumerating all services, then act only when its current
 * status calls for it. Install and Uninstall run the sc tool, and a nonzero exit code is logged
 * with sc's captured output instead of being thrown.
 */
using AlmeLio.Utilities;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace AgentCore;

[SupportedOSPlatform("windows")]
internal static class ServiceHelper
{
    public static bool DoesServiceExist()
    {
        // Every controller returned here is disposed in the finally block, even if the name search
        // throws.
        var services = ServiceController.GetServices();
        try
        {
            return services.Any(s => s.ServiceName == "Agent");
        }
        finally
        {
            foreach (var s in services)
                s.Dispose();
        }
    }

    public static void StopService()
    {
        if (DoesServiceExist())
        {
            using var service = new ServiceController("Agent");
            // A stop that does not finish within five seconds is logged and the method returns
            // anyway, so callers cannot assume the service has stopped.
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                try
                {
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    Logger.LogError("Agent did not stop within 5 seconds.");
                }
            }
        }
    }

    public static void StartService()
    {
        if (DoesServiceExist())
        {
            using var service = new ServiceController("Agent");
            // Only Stopped or Paused lead to Start; any other state, including pending ones, is
            // logged as already running.
            if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.Paused)
            {
                try
                {
                    service.Start();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to start Agent: " + ex.Message);
                }
            }
            else
            {
                Logger.LogMessage("Agent is already running as a service.");
            }
        }
    }

    public static void Uninstall()
    {
        ExecuteScCommand("delete", "Agent");
    }

    public static void Install(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            throw new FileNotFoundException("Service executable was not found.", executablePath);

        var quotedPath = $"\"{executablePath}\"";
        ExecuteScCommand("create", "Agent", "binPath=", quotedPath, "start=", "auto");
        // Tells the service control manager to restart the service 60000 ms (one minute) after a
        // failure, with the failure count reset after zero seconds.
        ExecuteScCommand("failure", "Agent", "reset=", "0", "actions=", "restart/60000");

        ExecuteScCommand("description", "Agent", "Agent DVR Service");
    }

    private static void ExecuteScCommand(params string[] arguments)
    {
        using var process = new System.Diagnostics.Process();
        process.StartInfo.FileName = "sc";
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        foreach (var argument in arguments)
            process.StartInfo.ArgumentList.Add(argument);

        process.Start();
        // Both pipes are drained asynchronously before WaitForExit, so sc cannot block on a full
        // stdout or stderr buffer while this thread waits.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        var output = outputTask.GetAwaiter().GetResult();
        var error = errorTask.GetAwaiter().GetResult();

        if (process.ExitCode != 0)
        {
            Logger.LogError($"SC command failed. Output: {output} Errors: {error}");
        }
    }
}

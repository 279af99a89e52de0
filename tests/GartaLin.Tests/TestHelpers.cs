/*
 * Shared plumbing for the tests: fresh temporary directories, sink configurations, free loopback
 * ports, helper processes run with dotnet, and console capture. Start and StopAndRead bracket each
 * helper process. CaptureConsole swaps Console.Out only while its action runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Logger sets Serilog's global Log.Logger and SelfLog: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GartaLin.Tests
{
    internal static class TestHelpers
    {
        public static string TempDirectory()
        {
            // A new GUID per call keeps tests from seeing each other's files.
            var path = Path.Combine(Path.GetTempPath(), "gartalin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static SinksConfiguration Configuration(params Sink[] sinks)
        {
            var config = new SinksConfiguration();
            config.Sinks.AddRange(sinks);
            return config;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener stops at once so the caller can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs a program of the build folder with dotnet; waits for its first line when asked.</summary>
        public static Process Start(string dll, string arguments, string workingDirectory = null, bool waitForFirstLine = true)
        {
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? AppContext.BaseDirectory
            });
            if (waitForFirstLine)
                Assert.NotNull(process.StandardOutput.ReadLine());
            return process;
        }

        public static string StopAndRead(Process process)
        {
            // Kill comes before ReadToEnd, since ReadToEnd returns only once the output stream
            // closes.
            process.Kill();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>What the logger writes to the console while the action runs.</summary>
        public static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even if the action throws, so later tests do not write
                // into this writer.
                Console.SetOut(original);
            }

            return output.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Server;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The device stand-in (stubs/Robot) run in a directory of its own, with its printed
    /// lines kept for the tests to read.
    /// </summary>
    public sealed class Stand_in : IDisposable
    {
        public readonly string Directory_path = Directory.CreateTempSubdirectory("bench").FullName;
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public Stand_in(params string[] arguments)
        {
            process = Start("stubs/Robot", "Robot.dll", Directory_path, arguments);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Wait_for("serving", 0);
        }

        public int Mark { get { lock (lines) return lines.Count; } }

        /// <summary>
        /// Waits for a line printed after mark that contains text.
        /// </summary>
        public void Wait_for(string text, int mark)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (lines) if (lines.Skip(mark).Any(line => line.Contains(text))) return;
                Thread.Sleep(50);
            }
            lock (lines) Assert.Fail("the stand-in did not print " + text + ":\n" + string.Join("\n", lines.Skip(mark)));
        }

        /// <summary>
        /// Runs the server's start in this directory on a script of command lines and
        /// returns what it printed.
        /// </summary>
        public string Run_server(string script, params string[] arguments)
        {
            using Process server = Start("src", "Server.dll", Directory_path, arguments);
            server.StandardInput.Write(script);
            server.StandardInput.Close();
            Task<string> output = server.StandardOutput.ReadToEndAsync();
            bool exited = server.WaitForExit(60000);
            if (!exited) server.Kill();
            Assert.True(exited, "the server did not end:\n" + output.Result);
            return output.Result;
        }

        private static Process Start(string project, string assembly, string directory, string[] arguments)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = directory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", project, "bin", configuration, "net10.0", assembly)));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            return Process.Start(start);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
            Directory.Delete(Directory_path, true);
        }
    }

    /// <summary>
    /// The ATE board with the firmware updater on COM7, and the server's classes joined
    /// as the start joins them: AteAPI over Usb, the programmer on AteAPI's link.
    /// </summary>
    public class Bench : IDisposable
    {
        public readonly Stand_in Robot = new Stand_in("usb", "COM7", "1.0.0");
        public readonly List<object> Events = new List<object>();
        public readonly AteAPI Ate;
        public CommunicationType Device;
        public readonly RkSoftwareProgrammer Programmer;

        public Bench()
        {
            // A port that is not the robot's: only the STMicro one comes back.
            File.AppendAllText(Path.Combine(Robot.Directory_path, "Win32_PnPEntity"), "Intel(R) Active Management Technology - SOL (COM3)\n");
            Directory.SetCurrentDirectory(Robot.Directory_path);
            Manager.Event_published += published_event => { lock (Events) Events.Add(published_event); };
            Ate = AteAPI.Instance(GlobalVariables.ConnectionType.Serial_port);
            Device = Ate.Communication_device;
            Programmer = RkSoftwareProgrammer.Instance(ref Device);
        }

        /// <summary>
        /// Puts the frame in the link's cyclic buffer as its incoming handler does.
        /// </summary>
        public void Receive(byte[] frame)
        {
            foreach (byte incoming_byte in frame)
            {
                Device.Incomming_buffer[Device.Receive_buffer_cyclic_index] = incoming_byte;
                Device.Receive_buffer_cyclic_index = (Device.Receive_buffer_cyclic_index + 1) % CommunicationType.COM_INCOMING_BUFFER_BYTES_NUMBER_MAX;
            }
            Device.Incoming_byte_auto_reset_event.Set();
            Device.Incoming_byte_software_programmer_auto_reset_event.Set();
        }

        public void Dispose()
        {
            Device.Close();
            Robot.Dispose();
        }
    }

    [CollectionDefinition("bench")]
    public class Bench_collection : ICollectionFixture<Bench> { }
}

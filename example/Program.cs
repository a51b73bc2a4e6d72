/*
 * Prints the plug-in's identity and the category, name and description that the Title property
 * exposes through TypeDescriptor, then wires the three delegates and runs Initialize, Start,
 * Calibrate and Capture in that order. Main blocks until the status delegate reports Processing or
 * Error, then calls Stop and Terminate. The output path is the first argument, or captured.png
 * when none is given.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Calbevex.DCCM.DCCI.Device.Api;
using Calbevex.DCCM.DCCI.Device.Plugin.Fingerprint.DigitalPersona;

namespace Example {
	/// <summary>
	/// Does the DCCI host's part: describes the plug-in, drives one capture and saves the captured print as PNG
	/// </summary>
	public static class Program {
		public static void Main(string[] args) {
			string path = args.Length > 0 ? args[0] : "captured.png";
			Trace.Listeners.Add(new ConsoleTraceListener());

			DigitalPersonaUareUCapturePlugin plugin = new DigitalPersonaUareUCapturePlugin();
			Console.WriteLine(plugin.Name + " " + plugin.DeviceVersion + ", plug-in " + plugin.PluginVersion + ", " + plugin.DeviceType);
			Console.WriteLine(plugin.Description);
			PropertyDescriptor title = TypeDescriptor.GetProperties(plugin)["Title"];
			Console.WriteLine("[" + title.Category + "] " + title.DisplayName + ": " + title.Description);

			// Starts unsignalled and is set only by the status delegate, so Main can block until
			// the capture has landed or failed.
			ManualResetEvent done = new ManualResetEvent(false);
			plugin.StatusDelegate = status => {
				Console.WriteLine("Status: " + status.State + (status.Message == null ? "" : " - " + status.Message));
				if (status.State == Status.States.Processing || status.State == Status.States.Error) {
					done.Set();
				}
			};
			plugin.PreviewResultDelegate = result => Console.WriteLine("Preview: " + ((Bitmap)result.DataElement).Size);
			// DataElement is cast to Bitmap, so a result holding any other type throws here.
			plugin.CapturedResultDelegate = result => {
				((Bitmap)result.DataElement).Save(path, ImageFormat.Png);
				Console.WriteLine("Captured: " + path);
			};

			plugin.Initialize(null);
			plugin.Start();
			plugin.Calibrate(null);
			plugin.Capture(null);
			// Returns false after 10000 ms without a signal, but the result is ignored, so Stop
			// and Terminate run either way.
			done.WaitOne(10000);
			plugin.Stop();
			plugin.Terminate();
		}
	}
}

/*
 * Runs xUnit tests against the plug-in, with the reader set up through the DPURUNET_IMAGES and
 * DPURUNET_STATUS variables. Each instance writes two 30×20 PNGs to its own temp folder, one flat
 * grey and one striped, and lists them in that order as the reader's images. The flat image reads
 * as DP_QUALITY_NO_FINGER because all of its grey values are equal. The delegates record every
 * status, preview and captured bitmap for the asserts. Started and CapturedOne give the
 * Initialize, Start, then Capture order, and Dispose terminates the plug-in and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Calbevex.DCCM.DCCI.Device.Api;
using Calbevex.DCCM.DCCI.Device.Plugin.Fingerprint.DigitalPersona;
using Xunit;

// The tests set the simulated reader's process-wide variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
	/// <summary>
	/// Drives the plug-in as the DCCI host does and records what reaches its delegates
	/// </summary>
	public class PluginTests : IDisposable {
		private const int Width = 30, Height = 20;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own image folder.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly DigitalPersonaUareUCapturePlugin plugin = new DigitalPersonaUareUCapturePlugin();
		/// <summary>
		/// Guarded by a lock on add and on read, because statuses may arrive from a thread other
		/// than the test's.
		/// </summary>
		private readonly List<Status> statuses = new List<Status>();
		private readonly List<Result> previews = new List<Result>();
		private readonly List<Bitmap> captured = new List<Bitmap>();

		public PluginTests() {
			Directory.CreateDirectory(folder);
			// DPURUNET_STATUS is process-wide, so it is cleared here to stop a status set by an
			// earlier test from carrying over; unset means DP_STATUS_READY.
			Environment.SetEnvironmentVariable("DPURUNET_STATUS", null);
			UseImages(Image("blank", (x, y) => 200), Image("striped", Striped));
			plugin.StatusDelegate = status => { lock (statuses) { statuses.Add(status); } };
			plugin.PreviewResultDelegate = result => previews.Add(result);
			plugin.CapturedResultDelegate = result => captured.Add((Bitmap)result.DataElement);
		}

		public void Dispose() {
			plugin.Terminate();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Grey level of the striped image: stripes across, darkening downwards, so a flipped or skewed copy differs
		/// </summary>
		private static int Striped(int x, int y) {
			// At y=0 the stripe columns (x=0,3,…) are 250 and the others are 0; at y=19 they are
			// 60 and 190. Every value stays in 0..250, and no row or column is uniform.
			return x % 3 == 0 ? 250 - (y * 10) : y * 10;
		}

		private string Image(string name, Func<int, int, int> grey) {
			string path = Path.Combine(folder, name + ".png");
			using (Bitmap bmp = new Bitmap(Width, Height)) {
				for (int y = 0; y < Height; y++) {
					for (int x = 0; x < Width; x++) {
						// R, G and B are equal, so the reader's channel average gives back the
						// exact grey level.
						bmp.SetPixel(x, y, Color.FromArgb(grey(x, y), grey(x, y), grey(x, y)));
					}
				}
				bmp.Save(path, ImageFormat.Png);
			}
			return path;
		}

		private static void UseImages(params string[] paths) {
			// Joined with the same separator the reader splits on; an empty list gives an empty
			// variable, which means no reader is listed.
			Environment.SetEnvironmentVariable("DPURUNET_IMAGES", string.Join(Path.PathSeparator.ToString(), paths));
		}

		private List<string> States() {
			lock (statuses) {
				// Copied into a new list under the lock, so callers can inspect it while statuses
				// keep arriving.
				return statuses.Select(status => status.State.ToString()).ToList();
			}
		}

		private Status LastStatus() {
			lock (statuses) {
				return statuses.Last();
			}
		}

		private void Started() {
			plugin.Initialize(null);
			plugin.Start();
			Assert.Equal(Status.States.Ready, plugin.State);
		}

		private void CapturedOne() {
			plugin.Capture(null);
			// Capture returns before the images are delivered, so this polls for up to 10 s until
			// the state reaches Processing.
			Assert.True(SpinWait.SpinUntil(() => plugin.State == Status.States.Processing, 10000), "no capture: " + plugin.State);
		}

		[Fact]
		public void DescribesItselfAndItsTitleSetting() {
			Assert.Equal("DigitalPersona Fingerprint Reader", plugin.Name);
			Assert.Equal("Unknown", plugin.DeviceVersion);
			Assert.Equal("2.0.0.0", plugin.PluginVersion);
			Assert.Equal("DigitalPersona Fingerprint Device Microplugin. ", plugin.Description);
			Assert.Equal(DevType.FigerprintScanner, plugin.DeviceType);
			PropertyDescriptor title = TypeDescriptor.GetProperties(plugin)["Title"];
			Assert.Equal("Options", title.Category);
			Assert.Equal("Title", title.DisplayName);
			Assert.Equal("Title for top of the screen (Property: string Title)", title.Description);
		}

		[Fact]
		public void InitializeReportsWaitingAndSetsParameters() {
			// After Initialize is passed Name's PropertyInfo under the Title key, Title is
			// expected to read the same as Name.
			plugin.Parameters["Title"] = typeof(DigitalPersonaUareUCapturePlugin).GetProperty("Title");
			plugin.Initialize(new Dictionary<string, object> { { "Title", typeof(DigitalPersonaUareUCapturePlugin).GetProperty("Name") } });
			Assert.Equal(new[] { "Initializing", "Waiting" }, States());
			Assert.Equal("DigitalPersona Fingerprint Reader", plugin.Title);
		}

		[Fact]
		public void StartOpensTheReader() {
			Started();
			Assert.Equal("Ready", States().Last());
		}

		[Theory]
		[InlineData("none", "Unexpected reader acount: 0")]
		[InlineData("missing", "DP_DEVICE_FAILURE")]
		public void StartFails(string reader, string message) {
			// "none" leaves DPURUNET_IMAGES empty, so no reader is listed; "missing" names a file
			// that doesn't exist, so the reader's Open returns DP_DEVICE_FAILURE.
			UseImages(reader == "none" ? new string[0] : new[] { Path.Combine(folder, "missing.png") });
			plugin.Initialize(null);
			plugin.Start();
			Assert.Equal(Status.States.Error, LastStatus().State);
			Assert.Equal(message, LastStatus().Message);
		}

		[Fact]
		public void CaptureDeliversPreviewsThenTheGoodImage() {
			Started();
			CapturedOne();
			// Both delivered images are expected to give a preview, but only the striped one is
			// captured.
			Assert.Equal(2, previews.Count);
			Bitmap bmp = Assert.Single(captured);
			Assert.Equal(new Size(Width, Height), bmp.Size);
			for (int y = 0; y < Height; y++) {
				for (int x = 0; x < Width; x++) {
					// Comparing R alone is enough because every channel carries the same grey.
					Assert.Equal(Striped(x, y), bmp.GetPixel(x, y).R);
				}
			}
			Assert.Equal("Processing", States().Last());
		}


		[Fact]
		public void StopThenStartAndCaptureAgain() {
			Started();
			plugin.Stop();
			// Skip(3) passes the Initializing, Waiting and Ready statuses from Started.
			Assert.Equal(new[] { "Stopping", "Running" }, States().Skip(3));
			plugin.Start();
			Assert.Equal(Status.States.Ready, plugin.State);
			CapturedOne();
		}

		[Theory]
		[InlineData("Start")]
		[InlineData("Capture")]
		[InlineData("Stop")]
		public void CallsOutOfOrderAreInvalid(string call) {
			// Start before Initialize, and Capture or Stop after Initialize without Start, are
			// each expected to leave the plug-in in Error with "Invalid State".
			if (call == "Start") {
				plugin.Start();
			}
			else {
				plugin.Initialize(null);
				if (call == "Capture") {
					plugin.Capture(null);
				}
				else {
					plugin.Stop();
				}
			}
			Assert.Equal(Status.States.Error, plugin.State);
			Assert.Equal("Invalid State", plugin.Error.Message);
		}

		[Fact]
		public void NoStatusAfterTerminate() {
			Started();
			plugin.Terminate();
			// Taken after Terminate, so any status that the later Stop reports would raise the
			// count.
			int count = States().Count;
			plugin.Stop();
			Assert.Equal(count, States().Count);
		}

		[Fact]
		public void CalibrateReaderThatNeedsIt() {
			// The reader starts out needing calibration; its Calibrate resets it to ready, so the
			// capture afterwards is expected to succeed.
			Environment.SetEnvironmentVariable("DPURUNET_STATUS", "DP_STATUS_NEED_CALIBRATION");
			Started();
			plugin.Calibrate(null);
			Assert.Equal(Status.States.Ready, plugin.State);
			CapturedOne();
		}

		[Fact]
		public void CalibrateSkipsBusyReader() {
			Environment.SetEnvironmentVariable("DPURUNET_STATUS", "DP_STATUS_BUSY");
			StringWriter log = new StringWriter();
			// Trace lines from the plug-in reach this writer; Flush pushes them out before the log
			// is read.
			Trace.Listeners.Add(new TextWriterTraceListener(log));
			Started();
			plugin.Calibrate(null);
			Trace.Flush();
			Assert.Contains("DigitalPersonaUareUCapturePlugin: Device was busy, skipping calibration!", log.ToString());
			Assert.Equal(Status.States.Ready, plugin.State);
		}
	}
}

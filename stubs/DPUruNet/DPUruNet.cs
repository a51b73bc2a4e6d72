// Stand-in for DigitalPersona's U.are.U SDK wrapper (DPUruNet.dll), which drives a fingerprint reader that no machine here has:
// only the members the plug-in calls, with a simulated reader whose captures are image files.
// DPURUNET_IMAGES names the image files, joined by the path separator (unset or empty: no reader);
// DPURUNET_STATUS names the reader's starting status (DP_STATUS_READY when unset).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace DPUruNet {
	/// <summary>
	/// The SDK's codes
	/// </summary>
	public static class Constants {
		public enum ResultCode {
			DP_SUCCESS,
			DP_DEVICE_FAILURE
		}

		public enum ReaderStatuses {
			DP_STATUS_READY,
			DP_STATUS_BUSY,
			DP_STATUS_NEED_CALIBRATION
		}

		public enum CapturePriority {
			DP_PRIORITY_COOPERATIVE
		}

		public enum CaptureProcessing {
			DP_IMG_PROC_DEFAULT
		}

		public enum CaptureQuality {
			DP_QUALITY_GOOD,
			DP_QUALITY_NO_FINGER
		}

		public static class Formats {
			public enum Fid {
				ANSI
			}
		}
	}

	/// <summary>
	/// Fingerprint image data: one view per finger image
	/// </summary>
	public class Fid {
		public List<Fiv> Views { get; } = new List<Fiv>();

		/// <summary>
		/// One finger image: 8-bit grey bytes, rows from the top
		/// </summary>
		public class Fiv {
			public byte[] RawImage { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
		}
	}

	/// <summary>
	/// What one capture delivers
	/// </summary>
	public class CaptureResult {
		public Constants.ResultCode ResultCode { get; set; }
		public Constants.CaptureQuality Quality { get; set; }
		public int Score { get; set; }
		public Fid Data { get; set; }
	}

	/// <summary>
	/// A reader's current status
	/// </summary>
	public class ReaderStatus {
		public Constants.ReaderStatuses Status { get; set; }
	}

	/// <summary>
	/// What a reader can do
	/// </summary>
	public class Capabilities {
		public int[] Resolutions { get; } = { 500 };
	}

	/// <summary>
	/// The readers attached: the simulated one when DPURUNET_IMAGES names images
	/// </summary>
	public class ReaderCollection : List<Reader> {
		public static ReaderCollection GetReaders() {
			ReaderCollection readers = new ReaderCollection();
			string images = Environment.GetEnvironmentVariable("DPURUNET_IMAGES");
			if (!string.IsNullOrEmpty(images)) {
				string status = Environment.GetEnvironmentVariable("DPURUNET_STATUS");
				readers.Add(new Reader(images.Split(Path.PathSeparator), string.IsNullOrEmpty(status)
					? Constants.ReaderStatuses.DP_STATUS_READY
					: (Constants.ReaderStatuses)Enum.Parse(typeof(Constants.ReaderStatuses), status)));
			}
			return readers;
		}
	}

	/// <summary>
	/// A simulated reader: each capture delivers its next image
	/// </summary>
	public class Reader : IDisposable {
		private readonly string[] images;
		private int next;
		private CancellationTokenSource capture = new CancellationTokenSource();

		public delegate void CaptureCallback(CaptureResult result);

		/// <summary>
		/// Raised on the reader's own thread for each capture
		/// </summary>
		public event CaptureCallback On_Captured;

		internal Reader(string[] images, Constants.ReaderStatuses status) {
			this.images = images;
			Status.Status = status;
		}

		public ReaderStatus Status { get; } = new ReaderStatus();

		public Capabilities Capabilities { get; } = new Capabilities();

		public Constants.ResultCode Open(Constants.CapturePriority priority) {
			return images.All(File.Exists) ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_DEVICE_FAILURE;
		}

		/// <summary>
		/// This stub always returns success and leaves Status as it was, unlike the SDK, where
		/// GetStatus queries the reader and refreshes Status.
		/// </summary>
		public Constants.ResultCode GetStatus() {
			return Constants.ResultCode.DP_SUCCESS;
		}

		public Constants.ResultCode Calibrate() {
			Status.Status = Constants.ReaderStatuses.DP_STATUS_READY;
			return Constants.ResultCode.DP_SUCCESS;
		}

		/// <summary>
		/// Delivers the images not yet delivered, in order, on a thread of its own, until <see cref="CancelCapture"/>
		/// </summary>
		public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution) {
			CancellationToken token = (capture = new CancellationTokenSource()).Token;
			new Thread(() => Deliver(token)) { IsBackground = true }.Start();
			return Constants.ResultCode.DP_SUCCESS;
		}

		public void CancelCapture() {
			capture.Cancel();
		}

		public void Dispose() {
			CancelCapture();
		}

		private void Deliver(CancellationToken token) {
			lock (images) {
				while (!token.IsCancellationRequested && next < images.Length) {
					On_Captured?.Invoke(Read(images[next++]));
				}
			}
		}

		private static CaptureResult Read(string path) {
			using (Bitmap image = new Bitmap(path)) {
				byte[] grey = new byte[image.Width * image.Height];
				for (int y = 0; y < image.Height; y++) {
					for (int x = 0; x < image.Width; x++) {
						Color pixel = image.GetPixel(x, y);
						grey[(y * image.Width) + x] = (byte)((pixel.R + pixel.G + pixel.B) / 3);
					}
				}
				Fid data = new Fid();
				data.Views.Add(new Fid.Fiv { RawImage = grey, Width = image.Width, Height = image.Height });
				return new CaptureResult {
					ResultCode = Constants.ResultCode.DP_SUCCESS,
					Quality = grey.All(value => value == grey[0]) ? Constants.CaptureQuality.DP_QUALITY_NO_FINGER : Constants.CaptureQuality.DP_QUALITY_GOOD,
					Data = data
				};
			}
		}
	}
}

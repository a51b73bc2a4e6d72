using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.Reflection;
using System.Xml.Serialization;
using Calbevex.DCCM.Utilities;

namespace Calbevex.DCCM.DCCI.Device.Plugin.Fingerprint.DigitalPersona {
	public class DigitalPersonaUareUCapturePlugin : Api.CMCaptureDevice, INotifyPropertyChanged {

		private Api.Status.States _state = Api.Status.States.Uninitialized;
		private object _lock = new object();
		private Dictionary<string, object> _properties = new Dictionary<string, object>();
		private PropertyChangedEventHandler propertyChangedEventHandler;
		private DPUruNet.Reader currentReader = null;

		//fields must immutable for plug-in lifetime
		internal const String DefaultTitle = "Fingerprint Capture";
		private Api.previewResultDelegate _previewResultDelegate;

		private Api.capturedResultDelegate _capturedResultDelegate;
		private Api.statusDelegate _statusDelegate;

		#region IDevice Members

		/// <summary>
		/// Event triggered when Property Changes
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Device name
		/// </summary>
		public override string Name {
			get {
				return Strings.DigitalPersonaDeviceName;
			}
		}

		/// <summary>
		/// Device parameters
		/// </summary>
		/// <value></value>
		/// <returns>Dictionary with key/values
		/// </returns>
		/// <remarks>
		/// </remarks>
		[XmlIgnore()]
		[Browsable(false)]
		public override Dictionary<string, object> Parameters {
			get { return _properties; }
		}

		/// <summary>
		/// Version of device
		/// </summary>
		public override string DeviceVersion {
			get {
				return Strings.DigitalPersonalDeviceVersion;
			}
		}

		/// <summary>
		/// Version of microplugin
		/// </summary>
		public override string PluginVersion {
			get {
				return Strings.DigitalPersonaPluginVersion;
			}
		}

		/// <summary>
		/// Device and Microplugin Description
		/// </summary>
		public override string Description {
			get { return Strings.DigitalPersonaPluginDescription; }
		}

		/// <summary>
		/// CMDevice or CMCaptureDevice
		/// </summary>
		[XmlIgnore()]
		[Browsable(false)]
		public override Api.DevType DeviceType {
			get {
				return Api.DevType.FigerprintScanner;
			}
		}

		/// <summary>
		/// Device state
		/// </summary>
		/// <remarks>
		/// </remarks>
		[XmlIgnore()]
		[Browsable(false)]
		public override Api.Status.States State {
			get {
				return _state;
			}

			set {
				_state = value;
				OnPropertyChanged("State");
			}
		}

		/// <summary>
		/// Gets or sets the error.
		/// </summary>
		/// <value>The error.</value>
		[XmlIgnore()]
		[Browsable(false)]
		public override Exception Error {
			get {
				return _error;
			}

			set {
				if (value != null) {
					_error = value;
					State = Api.Status.States.Error;
				}
			}
		}

		/// <summary>
		/// Result delegate
		/// </summary>
		public override Api.capturedResultDelegate CapturedResultDelegate {
			set { _capturedResultDelegate = value; }
		}

		/// <summary>
		/// Preview Result delegate
		/// </summary>
		public override Api.previewResultDelegate PreviewResultDelegate {
			set { _previewResultDelegate = value; }
		}

		/// <summary>
		/// Device status
		/// </summary>
		public override Api.statusDelegate StatusDelegate {
			set { _statusDelegate = value; }
		}



		#region Writable Config Props

		/// <summary>
		/// Title for top of the screen.
		/// </summary>
		[SRCategory("OptionsCategory")]
		[DefaultValue(DefaultTitle)]
		[SRPropertyDescription("ActivityTitleDesc", "string Title")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Editor(typeof(MultilineStringEditor), typeof(UITypeEditor))]
		[SRDisplayName("ActivityTitleName")]
		[Browsable(true)]
		public string Title { get; set; }
		#endregion

		#endregion
		#region IPlugin Members

		/// <summary>
		/// Calibration command
		/// </summary>
		/// <param name="calibrationParameters"></param>
		public override void Calibrate(Dictionary<string, object> calibrationParameters) {
			if (CheckDeviceStatus(1)) {
				if (currentReader.Status.Status == DPUruNet.Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION) {
					currentReader.Calibrate();
					LogInfo("Device calibrated.");
				}
			}
			else {
				LogWarn("Device was busy, skipping calibration!");
			}
		}

		/// <summary>
		/// Dispose Command
		/// </summary>
		public override void Dispose() {
			PropertyChanged -= propertyChangedEventHandler;
			DisposeReader();
		}

		/// <summary>
		/// Command to stop the device.
		/// </summary>
		/// <remarks>
		/// </remarks>
		public override void Stop() {
			if (State != Api.Status.States.Ready &&
				 State != Api.Status.States.Processing &&
				 State != Api.Status.States.ShowingGUI &&
				 State != Api.Status.States.Error) {
				Error = new Exception("Invalid State");
				return;
			}

			State = Api.Status.States.Stopping;

			try {
				DisposeReader();
				State = Api.Status.States.Running;
			}
			catch (Exception ex) {
				Error = ex;
			}
		}

		/// <summary>
		/// Terminate Command
		/// </summary>
		/// <remarks>
		/// </remarks>
		public override void Terminate() {
			Dispose();
		}

		/// <summary>
		/// Capture value
		/// </summary>
		/// <param name="parameters"></param>
		protected override void CaptureImpl(Dictionary<string, object> parameters) {
			//confirm start command was called already
			if (State != Api.Status.States.Ready && State != Api.Status.States.Processing) {
				Error = new Exception("Invalid State");
				return;
			}

			try {
				State = Api.Status.States.ShowingGUI;
				if (CheckDeviceStatus()) {
					currentReader.On_Captured += new DPUruNet.Reader.CaptureCallback(OnCapture);
					DPUruNet.Constants.ResultCode result = currentReader.CaptureAsync(DPUruNet.Constants.Formats.Fid.ANSI,
																					  DPUruNet.Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
																					  currentReader.Capabilities.Resolutions[0]);
					if (result != DPUruNet.Constants.ResultCode.DP_SUCCESS) {
						Error = new Exception(result + "");
						return;
					}
				}
			}
			catch (Exception ex) {
				Error = ex;
			}
		}

		protected override void InitializeImpl(Dictionary<string, object> initParameters) {
			propertyChangedEventHandler = new PropertyChangedEventHandler(PropertyChangedEvent);
			PropertyChanged += propertyChangedEventHandler;

			//confirm that device has be previously terminated successfully
			if (State != Api.Status.States.Uninitialized && State != Api.Status.States.Running) {
				Error = new Exception("Invalid State");
				return;
			}

			State = Api.Status.States.Initializing;

			SetValues(initParameters);


			State = Api.Status.States.Waiting;
		}

		protected override void StartImpl() {
			//confirm that device has be previously stopped successfully
			if (State != Api.Status.States.Waiting && State != Api.Status.States.Running) {
				Error = new Exception("Invalid State");
				return;
			}
			LogInfo("Starting " + Name);

			LoadReader();

			if (currentReader == null) return;
			DPUruNet.Constants.ResultCode result;
			result = currentReader.Open(DPUruNet.Constants.CapturePriority.DP_PRIORITY_COOPERATIVE);
			if (result != DPUruNet.Constants.ResultCode.DP_SUCCESS) {
				Error = new Exception(Enum.GetName(typeof(DPUruNet.Constants.ResultCode), result));
				DisposeReader();
				return;
			}

			State = Api.Status.States.Ready;
		}

		private void OnCapture(DPUruNet.CaptureResult captureResult) {
			LogInfo("Received capture result. Code: " + captureResult.ResultCode + ", Quality: " + captureResult.Quality + ", Score: " + captureResult.Score);

			if (State != Api.Status.States.ShowingGUI) {
				LogError("Recieved capture result, but not in Capturing state.");
				return;
			}

			Api.Result result = new Api.Result();
			foreach (DPUruNet.Fid.Fiv view in captureResult.Data.Views) {
				var bmp = CreateBitmap(view.RawImage, view.Width, view.Height);

				result.TypeElement = Api.Result.DataTypes.ByteBitmap;
				result.DataElement = (Bitmap)bmp.Clone();

				if (_previewResultDelegate != null) {
					_previewResultDelegate(result);
				}
			}


			if (captureResult.Quality == DPUruNet.Constants.CaptureQuality.DP_QUALITY_GOOD) {
				LogInfo("Captured fingerprint accepted.");
				if (_capturedResultDelegate != null) {
					_capturedResultDelegate(result);
				}
				currentReader.CancelCapture();
				currentReader.On_Captured -= new DPUruNet.Reader.CaptureCallback(OnCapture);
				State = Api.Status.States.Processing;
			}
			else {
				LogWarn("Captured fingerprint was not accepted, try again. " + captureResult.Quality);

			}
		}

		private Bitmap CreateBitmap(byte[] bytes, int width, int height) {
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
			bmp.SetResolution(500, 500);
			ColorPalette pal = bmp.Palette;
			for (int i = 0; i <= 255; i++) {
				pal.Entries[i] = Color.FromArgb(i, i, i);
			}
			bmp.Palette = pal;
			BitmapData bitmapData =
				 bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
									   ImageLockMode.WriteOnly,
									   PixelFormat.Format8bppIndexed);
			for (int y = 0; y <= bmp.Height - 1; y++) {
				System.Runtime.InteropServices.Marshal.Copy(bytes,
																	bmp.Width * y,
																	bitmapData.Scan0 + (bitmapData.Stride * y),
																	bmp.Width);
			}
			bmp.UnlockBits(bitmapData);
			return bmp;
		}

		private void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		private void PropertyChangedEvent(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == "State") {
				UpdateStatus();
			}
		}

		private void UpdateStatus() {
			if (_statusDelegate != null) {
				lock (_lock) {
					if (State == Api.Status.States.Error) {
						_statusDelegate(new Api.Status(Api.Status.States.Error,
																Error.Message,
																Error.StackTrace,
																"FF"));
					}
					else {
						_statusDelegate(new Api.Status(State));
					}
				}
			}
		}

		private void SetValues(Dictionary<string, object> newValues) {
			try {
				if (newValues != null) {
					//tokenize args to determine how many fields are being updated
					foreach (var arg in newValues) {
						if (_properties.ContainsKey(arg.Key)) {
							object obj = _properties[arg.Key];

							if (obj is PropertyInfo) {
								var propInfo = (PropertyInfo)obj;
								if (propInfo.GetSetMethod() != null) {
									var newPropInfo = (PropertyInfo)arg.Value;

									if (newPropInfo.GetGetMethod() != null) {
										object newValue = newPropInfo.GetValue(this, null);
										propInfo.SetValue(this, newValue, null);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex) {
				Error = ex;
			}
		}

		#endregion
		private Exception _error;

		private void LoadReader() {
			if (currentReader!=null) {
				throw new InvalidOperationException("Reader already loaded.");
			}
			DPUruNet.ReaderCollection readers = DPUruNet.ReaderCollection.GetReaders();
			if (readers.Count != 1) {
				Error = new Exception("Unexpected reader acount: " + readers.Count);
				return;
			}
			currentReader = readers.First();
		}

		private void DisposeReader() {
			if (currentReader!=null) {
				currentReader.CancelCapture();
				currentReader.On_Captured -= new DPUruNet.Reader.CaptureCallback(OnCapture);
				currentReader.Dispose();
				currentReader = null;
			}
		}

		private bool CheckDeviceStatus(int failOnBusyAfter = -1) {
			if (currentReader == null) {
				return false;
			}
			DPUruNet.Constants.ResultCode resultCode = currentReader.GetStatus();
			if (resultCode != DPUruNet.Constants.ResultCode.DP_SUCCESS) {
				Error = new Exception(resultCode + "");
				return false;
			}

			if (currentReader.Status.Status == DPUruNet.Constants.ReaderStatuses.DP_STATUS_BUSY) {
				if (failOnBusyAfter == 0) {
					LogInfo("Device Busy.");
					return false;
				}
				else {
					LogInfo("Device busy, waiting..");
					System.Threading.Thread.Sleep(50);
					return CheckDeviceStatus(--failOnBusyAfter);
				}
			} else if (currentReader.Status.Status != DPUruNet.Constants.ReaderStatuses.DP_STATUS_READY &&
				currentReader.Status.Status != DPUruNet.Constants.ReaderStatuses.DP_STATUS_NEED_CALIBRATION) {
				LogError("Unexpected device status: " + currentReader.Status.Status);
				Error = new Exception("Reader Status - " + currentReader.Status.Status);
				return false;
			}

			return true;
		}

		private void LogInfo(String msg) {
			Utilities.Log.WriteInformation(GetLogMsg(msg));
		}
		private void LogWarn(String msg) {
			Utilities.Log.WriteWarning(GetLogMsg(msg));
		}
		private void LogError(String msg) {
			Utilities.Log.WriteError(GetLogMsg(msg));
		}
		private String GetLogMsg(String msg) {
			return typeof(DigitalPersonaUareUCapturePlugin).Name + ": " + msg;
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Strings {
	    private static global::System.Resources.ResourceManager resourceMan;
	    private static global::System.Globalization.CultureInfo resourceCulture;

	    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
	    internal Strings() {
	    }
	    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	    internal static global::System.Resources.ResourceManager ResourceManager {
	        get {
	            if (object.ReferenceEquals(resourceMan, null)) {
	                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Calbevex.DCCM.DCCI.Device.Plugin.Fingerprint.DigitalPersona.Strings", typeof(Strings).Assembly);
	                resourceMan = temp;
	            }
	            return resourceMan;
	        }
	    }
	    
	    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	    internal static global::System.Globalization.CultureInfo Culture {
	        get {
	            return resourceCulture;
	        }
	        set {
	            resourceCulture = value;
	        }
	    }

	    /// <summary>
	    ///   Looks up a localized string similar to DigitalPersona Fingerprint Reader.
	    /// </summary>
	    internal static string DigitalPersonaDeviceName {
	        get {
	            return ResourceManager.GetString("DigitalPersonaDeviceName", resourceCulture);
	        }
	    }
	    
	    /// <summary>
	    ///   Looks up a localized string similar to Unknown.
	    /// </summary>
	    internal static string DigitalPersonalDeviceVersion {
	        get {
	            return ResourceManager.GetString("DigitalPersonalDeviceVersion", resourceCulture);
	        }
	    }

	    /// <summary>
	    ///   Looks up a localized string similar to DigitalPersona Fingerprint Device Microplugin. .
	    /// </summary>
	    internal static string DigitalPersonaPluginDescription {
	        get {
	            return ResourceManager.GetString("DigitalPersonaPluginDescription", resourceCulture);
	        }
	    }

	    /// <summary>
	    ///   Looks up a localized string similar to 2.0.0.0.
	    /// </summary>
	    internal static string DigitalPersonaPluginVersion {
	        get {
	            return ResourceManager.GetString("DigitalPersonaPluginVersion", resourceCulture);
	        }
	    }
	}
}

// Stand-in for the Calbevex DCCM DCCI host's plug-in API, which ships with the host and can't be had here:
// only the types and members that the DigitalPersona plug-in uses and a host calls.
using System;
using System.Collections.Generic;

namespace Calbevex.DCCM.DCCI.Device.Api {
	/// <summary>
	/// Kind of device a plug-in drives
	/// </summary>
	public enum DevType {
		FigerprintScanner
	}

	/// <summary>
	/// Called with a captured result
	/// </summary>
	public delegate void capturedResultDelegate(Result result);

	/// <summary>
	/// Called with a preview of the capture
	/// </summary>
	public delegate void previewResultDelegate(Result result);

	/// <summary>
	/// Called whenever the device's state changes
	/// </summary>
	public delegate void statusDelegate(Status status);

	/// <summary>
	/// Data that a device hands to the host
	/// </summary>
	public class Result {
		/// <summary>
		/// Kinds of data element
		/// </summary>
		public enum DataTypes {
			ByteBitmap
		}

		/// <summary>
		/// Kind of <see cref="DataElement"/>
		/// </summary>
		public DataTypes TypeElement { get; set; }

		/// <summary>
		/// The data
		/// </summary>
		public object DataElement { get; set; }
	}

	/// <summary>
	/// A device's state, with the error's details when the state is Error
	/// </summary>
	public class Status {
		/// <summary>
		/// Device states
		/// </summary>
		public enum States {
			Uninitialized,
			Initializing,
			Waiting,
			Running,
			Ready,
			ShowingGUI,
			Processing,
			Stopping,
			Error
		}

		public Status(States state) {
			State = state;
		}

		public Status(States state, string message, string stackTrace, string code) : this(state) {
			Message = message;
			StackTrace = stackTrace;
			Code = code;
		}

		public States State { get; }
		public string Message { get; }
		public string StackTrace { get; }
		public string Code { get; }
	}

	/// <summary>
	/// Base class of a capture device plug-in: the host sets the delegates, then calls Initialize, Start and Capture
	/// </summary>
	public abstract class CMCaptureDevice {
		public abstract string Name { get; }
		public abstract Dictionary<string, object> Parameters { get; }
		public abstract string DeviceVersion { get; }
		public abstract string PluginVersion { get; }
		public abstract string Description { get; }
		public abstract DevType DeviceType { get; }
		public abstract Status.States State { get; set; }
		public abstract Exception Error { get; set; }
		public abstract capturedResultDelegate CapturedResultDelegate { set; }
		public abstract previewResultDelegate PreviewResultDelegate { set; }
		public abstract statusDelegate StatusDelegate { set; }

		public abstract void Calibrate(Dictionary<string, object> calibrationParameters);
		public abstract void Dispose();
		public abstract void Stop();
		public abstract void Terminate();

		/// <summary>
		/// Initializes the device with the host's parameters
		/// </summary>
		public void Initialize(Dictionary<string, object> initParameters) {
			InitializeImpl(initParameters);
		}

		/// <summary>
		/// Starts the device
		/// </summary>
		public void Start() {
			StartImpl();
		}

		/// <summary>
		/// Starts a capture; its results reach the delegates
		/// </summary>
		public void Capture(Dictionary<string, object> parameters) {
			CaptureImpl(parameters);
		}

		protected abstract void InitializeImpl(Dictionary<string, object> initParameters);
		protected abstract void StartImpl();
		protected abstract void CaptureImpl(Dictionary<string, object> parameters);
	}
}

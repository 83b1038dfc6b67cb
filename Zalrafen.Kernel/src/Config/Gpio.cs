using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Zalrafen.Kernel.GPIO
{
	public enum LogSeverity { Debug, Information, Warning, Error }

	public class LogEventArgs : EventArgs
	{
		public LogEventArgs(LogSeverity severity, string source, string message)
		{
			Severity = severity;
			Source = source;
			Message = message;
		}

		public LogSeverity Severity { get; }
		public string Source { get; }
		public string Message { get; }
	}

	/// <summary>What a GPIO line is used for.</summary>
	public enum ChannelType { Unused, DigitalIn, DigitalOut }

	/// <summary>One line of a GPIO device and its current value.</summary>
	public class Channel
	{
		public ChannelType Type { get; set; }
		public object Value { get; set; }
	}

	/// <summary>
	/// A GPIO board on a port. The configuration names the concrete class, which is created with
	/// the port as its only constructor argument.
	/// </summary>
	public abstract class Device : IDisposable
	{
		readonly Channel[] channels;

		protected Device(string port, int channelCount)
		{
			Port = port;
			channels = Enumerable.Range(0, channelCount).Select(i => new Channel()).ToArray();
		}

		public string Port { get; }
		public LogSeverity LogLevel { get; set; } = LogSeverity.Warning;
		public event EventHandler<LogEventArgs> LogMessage;

		public int Count => channels.Length;
		public Channel this[int index] => channels[index];

		public virtual void Start() { }
		/// <summary>Writes the value of an output line to the board.</summary>
		protected internal virtual void Write(int index, object value) { }

		protected void Log(LogSeverity severity, string message)
		{
			if (severity >= LogLevel) LogMessage?.Invoke(this, new LogEventArgs(severity, GetType().Name + "@" + Port, message));
		}

		public virtual void Dispose() { }
	}

	/// <summary>
	/// The machine's GPIO boards. Inputs and outputs are numbered across all boards in the order
	/// the boards were added: the index of an input reads its line, the index of an output sets it.
	/// </summary>
	public class DeviceManager : IDisposable
	{
		readonly List<Device> devices = new List<Device>();

		public void AddDevice(Device device) => devices.Add(device);

		IEnumerable<(Device device, int line)> Lines(ChannelType type) =>
			devices.SelectMany(d => Enumerable.Range(0, d.Count).Where(i => d[i].Type == type).Select(i => (d, i)));

		public int InputCount => Lines(ChannelType.DigitalIn).Count();
		public int OuputCount => Lines(ChannelType.DigitalOut).Count();

		/// <summary>Gets the value of input <paramref name="index"/>, sets output <paramref name="index"/>.</summary>
		public object this[int index]
		{
			get
			{
				var (d, i) = Lines(ChannelType.DigitalIn).ElementAt(index);
				return d[i].Value;
			}
			set
			{
				var (d, i) = Lines(ChannelType.DigitalOut).ElementAt(index);
				d[i].Value = value;
				d.Write(i, value);
			}
		}

		public void Start()
		{
			foreach (var d in devices) d.Start();
		}

		public void Dispose()
		{
			foreach (var d in devices) d.Dispose();
			devices.Clear();
		}
	}

	/// <summary>The GPIO configuration: the boards and the use of their lines.</summary>
	public class GpioConfig
	{
		public class DeviceConfig
		{
			/// <summary>Assembly-qualified name of the Device class.</summary>
			[XmlAttribute] public string Class { get; set; }
			[XmlAttribute] public string Port { get; set; }
			[XmlAttribute] public LogSeverity LogLevel { get; set; } = LogSeverity.Warning;
			public ChannelType[] Channels { get; set; }
		}

		[XmlElement("Device")]
		public DeviceConfig[] Devices { get; set; }
	}
}

/*
 * Drives a serial-port recorder through numbered request/reply frames and mirrors its clock,
 * configuration, info and records in fields that the public properties expose. Every public
 * operation only checks IsConnected, counts itself in transmissionsInProgress and starts a private
 * *Task method through delegate BeginInvoke; the task takes the transmission lock, runs an
 * Internal* exchange and reports through events; its completion callback ends the call and
 * decrements the counter. Each Internal* method leaves its outcome in the shared
 * transmissionStatus field, so its caller must read that field right away, with the lock held.
 * After a successful Connect, a dedicated thread polls the clock and info about every 700 ms and
 * reports DeviceRemoved after three consecutive failed clock reads. Records can also be saved as
 * text or binary files, and a saved binary file can be converted to text without a device.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;

namespace Rem
{
	/// <summary>
	///		Contains communications with read/write recorders.
	/// </summary>
	public class Rem2xx
		: Component
	{
		/// <summary>
		/// Carries the voltage decoded by InternalCheckAccumulatorCharge; it is raised once at the
		/// end of a successful connect and after each successful CheckAccumulatorCharge.
		/// </summary>
		public class AccumulatorTestEventArgs
		{
			readonly double voltage;

			public double Voltage { get { return voltage; } }

			public AccumulatorTestEventArgs(double voltage)
			{
				this.voltage = voltage;
			}
		}

		/// <summary>
		/// Passed to TransmissionBegin and TransmissionEnd; in this class only GetRecordsTask
		/// raises them, both times with Direction.Read.
		/// </summary>
		public class TransmissionEventArgs
		{
			readonly Direction direction;

			public Direction Direction { get { return direction; } }

			public TransmissionEventArgs(Direction direction)
			{
				this.direction = direction;
			}
		}

		/// <summary>
		/// Raised after each record that GetRecordsTask reads successfully; a handler that sets
		/// Cancel stops the download after that record, and the records read so far stay in
		/// Records.
		/// </summary>
		public class TransmissionProgressChangedEventArgs
		{
			bool cancel;
			readonly int progress;
			readonly TimeSpan reminingTime;

			public bool Cancel { get { return cancel; } set { cancel = value; } }

			public int Progress { get { return progress; } }

			public TimeSpan RemainingTime { get { return reminingTime; } }

			public TransmissionProgressChangedEventArgs(int progress, TimeSpan reminingTime)
			{
				cancel = false;
				this.progress = progress;
				this.reminingTime = reminingTime;
			}
		}
		
		/// <summary>
		/// The handler sets flags on this to choose what the failed operation does next; all flags
		/// start false, and all false means give up. Connect and the single-request tasks read only
		/// Retry, while GetRecordsTask reads only Retry for timeouts and Cancel, Retry, Ignore,
		/// IgnoreToAll in that order for other failures.
		/// </summary>
		public class TransmissionErrorEventArgs
		{
			bool retry;
			bool ignore;
			bool cancel;
			bool ignoreToAll;
			readonly TransmissionStatus transmissionStatus;

			public bool Retry { get { return retry; } set { retry = value; } }

			public bool Ignore { get { return ignore; } set { ignore = value; } }

			public bool Cancel { get { return cancel; } set { cancel = value; } }

			public bool IgnoreToAll { get { return ignoreToAll; } set { ignoreToAll = value; } }

			public TransmissionStatus TransmissionStatus { get { return transmissionStatus; } }

			public TransmissionErrorEventArgs(TransmissionStatus transmissionStatus)
			{
				retry = false;
				ignore = false;
				cancel = false;
				ignoreToAll = false;
				this.transmissionStatus = transmissionStatus;
			}
		}

		/// <summary>
		/// Built by Disconnect with a snapshot of the in-flight operation counter; a handler that
		/// sets Cancel keeps the connection open and nothing is sent.
		/// </summary>
		public class DisconnectingEventArgs
		{
			bool cancel;
			int transmissionsInProgress;

			public bool Cancel { get { return cancel; } set { cancel = value; } }

			public int TransmissionsInProgress { get { return transmissionsInProgress; } }

			public DisconnectingEventArgs(int transmissionsInProgress)
			{
				cancel = false;
				this.transmissionsInProgress = transmissionsInProgress;
			}
		}

		/// <summary>
		/// Tells subscribers whether the polling thread lost the device or the user asked to
		/// disconnect.
		/// </summary>
		public class DisconnectedEventArgs
			: EventArgs
		{
			readonly DisconnectReason disconnectReason;

			public DisconnectedEventArgs(DisconnectReason disconnectReason)
			{
				this.disconnectReason = disconnectReason;
			}

			public DisconnectReason DisconnectReason { get { return disconnectReason; } }
		}

		/// <summary>
		/// These delegate types define the handler signatures of the public events below; each
		/// nested args class reaches handlers unchanged and is read back after the event returns.
		/// </summary>
		public delegate void AccumulatorTestEventHandler(object sender, AccumulatorTestEventArgs e);
		public delegate void TransmissionBeginEventHandler(object sender, TransmissionEventArgs e);
		public delegate void TransmissionProgressChangedEventHandler(object sender, TransmissionProgressChangedEventArgs e);
		public delegate void TransmissionEndEventHandler(object sender, TransmissionEventArgs e);
		public delegate void TransmissionErrorEventHandler(object sender, TransmissionErrorEventArgs e);
		public delegate void DisconnectingEventHandler(object sender, DisconnectingEventArgs e);
		public delegate void DisconnectedEventHandler(object sender, DisconnectedEventArgs e);

		/// <summary>
		/// Every event below keeps its handlers in a private field and is raised by an On* method
		/// that does nothing when no handler is attached. Handlers run synchronously on whatever
		/// thread raises them, which is mostly a thread-pool or polling thread rather than the
		/// caller's, so a Windows Forms handler must marshal to its UI thread before touching
		/// controls.
		/// </summary>
		event EventHandler connecting;

		public event EventHandler Connecting { add { connecting += value; } remove { connecting -= value; } }

		protected void OnConnecting() 
		{ 
			if (connecting != null)
				connecting(this, EventArgs.Empty);
		}

		event EventHandler connected;

		public event EventHandler Connected { add { connected += value; } remove { connected -= value; } }

		protected void OnConnected() 
		{
			if (connected != null)
				{ connected(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Raised only when a clock read or set yields a value different from the stored dateTime,
		/// either by the polling thread or by a date task.
		/// </summary>
		event EventHandler dateTimeChanged;

		public event EventHandler DateTimeChanged { add { dateTimeChanged += value; } remove { dateTimeChanged -= value; } }

		protected void OnDateTimeChanged() 
		{
			if (dateTimeChanged != null)
				{ dateTimeChanged(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Synchronize does not update the stored dateTime; the new clock value reaches DateTime on
		/// the next poll, which then raises DateTimeChanged.
		/// </summary>
		event EventHandler synchronized;

		public event EventHandler Synchronized { add { synchronized += value; } remove { synchronized -= value; } }
		
		protected void OnSynchronized() 
		{
			if (synchronized != null)
				{ synchronized(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Raised only by the SerialPortName setter, and only when the name actually changes.
		/// </summary>
		event EventHandler serialPortNameChanged;

		public event EventHandler SerialPortNameChanged { add { serialPortNameChanged += value; } remove { serialPortNameChanged -= value; } }
		
		protected void OnSerialPortNameChanged() 
		{
			if (serialPortNameChanged != null)
				{ serialPortNameChanged(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Raised by the polling thread and by GetInfoTask when a fresh info reply compares unequal
		/// to the stored one.
		/// </summary>
		event EventHandler infoChanged;

		public event EventHandler InfoChanged { add { infoChanged += value; } remove { infoChanged -= value; } }
		
		protected void OnInfoChanged() 
		{
			if (infoChanged != null)
				{ infoChanged(this, EventArgs.Empty); }
		}

		event AccumulatorTestEventHandler accumulatorTestCompleted;

		public event AccumulatorTestEventHandler AccumulatorTestCompleted { add { accumulatorTestCompleted += value; } remove { accumulatorTestCompleted -= value; } }
		
		protected void OnAccumulatorTestCompleted(AccumulatorTestEventArgs e) 
		{
			if (accumulatorTestCompleted != null)
				{ accumulatorTestCompleted(this, e); }
		}

		event TransmissionBeginEventHandler transmissionBegin;

		public event TransmissionBeginEventHandler TransmissionBegin { add { transmissionBegin += value; } remove { transmissionBegin -= value; } }
		
		protected void OnTransmissionBegin(TransmissionEventArgs e) 
		{
			if (transmissionBegin != null)
				{ transmissionBegin(this, e); }
		}

		event TransmissionProgressChangedEventHandler transmissionProgressChanged;

		public event TransmissionProgressChangedEventHandler TransmissionProgressChanged { add { transmissionProgressChanged += value; } remove { transmissionProgressChanged -= value; } }
		
		protected void OnTransmissionProgressChanged(TransmissionProgressChangedEventArgs e) 
		{
			if (transmissionProgressChanged != null)
				{ transmissionProgressChanged(this, e); }
		}

		event TransmissionEndEventHandler transmissionEnd;

		public event TransmissionEndEventHandler TransmissionEnd { add { transmissionEnd += value; } remove { transmissionEnd -= value; } }
		
		protected void OnTransmissionEnd(TransmissionEventArgs e) 
		{
			if (transmissionEnd != null)
				{ transmissionEnd(this, e); }
		}
		
		event EventHandler configurationChanged;

		public event EventHandler ConfigurationChanged { add { configurationChanged += value; } remove { configurationChanged -= value; } }
		
		protected void OnConfigurationChanged() 
		{
			if (configurationChanged != null)
				{ configurationChanged(this, EventArgs.Empty); }
		}

		/// <summary>
		/// The operation waits for the handlers to return and then reads the flags, still holding
		/// the transmission lock, so a handler that blocks, for example by showing a dialog, stalls
		/// polling and every queued operation until it returns.
		/// </summary>
		event TransmissionErrorEventHandler transmissionError;

		public event TransmissionErrorEventHandler TransmissionError { add { transmissionError += value; } remove { transmissionError -= value; } }
		
		protected void OnTransmissionError(TransmissionErrorEventArgs e) 
		{
			if (transmissionError != null)
				{ transmissionError(this, e); }
		}

		/// <summary>
		/// Raised on the thread that calls Disconnect, before any background work starts.
		/// </summary>
		event DisconnectingEventHandler disconnecting;
		public event DisconnectingEventHandler Disconnecting { add { disconnecting += value; } remove { disconnecting -= value; } }
		protected void OnDisconnecting(DisconnectingEventArgs e) 
		{
			if (disconnecting != null)
				{ disconnecting(this, e); }
		}

		/// <summary>
		/// Raised either from the polling thread with DeviceRemoved or from the completion callback
		/// of a user disconnect with DisconnectedByUser.
		/// </summary>
		event DisconnectedEventHandler disconnected;
		public event DisconnectedEventHandler Disconnected { add { disconnected += value; } remove { disconnected -= value; } }
		protected void OnDisconnected(DisconnectedEventArgs e) 
		{
			if (disconnected != null)
				{ disconnected(this, e); }
		}

		event EventHandler clearMemoryCompleted;
		public event EventHandler ClearMemoryCompleted { add { clearMemoryCompleted += value; } remove { clearMemoryCompleted -= value; } }
		protected void OnClearMemoryCompleted() 
		{
			if (clearMemoryCompleted != null)
				{ clearMemoryCompleted(this, EventArgs.Empty); }
		}

		/// <summary>
		///		Indicates connection status
		/// </summary>
		bool isConnected;
		/// <summary>
		///		Indicates status of the last completed transmission.
		/// </summary>
		TransmissionStatus transmissionStatus;
		/// <summary>
		///		Counts transmissions in progress to the communication port.(device)
		/// </summary>
		int transmissionsInProgress;
		/// <summary>
		///		Date and time atribute.
		/// </summary>
		DateTime dateTime = new DateTime(2000, 1, 1, 0, 0, 0);
		/// <summary>
		///		Configuration atribute.
		/// </summary>
		Configuration configuration = new Configuration();
		/// <summary>
		///		Information atribute.
		/// </summary>
		Info info = new Info();
		/// <summary>
		///		Record collection.
		/// </summary>
		RecordCollection records;
		/// <summary>
		///		Last records received
		/// </summary>
		DateTime recordsReceived = new DateTime(2000, 1, 1, 0, 0, 0);
		/// <summary>
		///		Thread to test a connection.
		/// </summary>
		Thread checkConnectionThread;
		/// <summary>
		///		Semaphores
		/// </summary>
		object transmission = new object();
		object cancelationPending = new object();
		/// <summary>
		/// Created and given its defaults by InitializeComponent and owned by the components
		/// container, so both constructors must run InitializeComponent before SerialPortName is
		/// read or written.
		/// </summary>
		System.IO.Ports.SerialPort serialPort;

		/// <summary>
		///		Function codes.
		/// </summary>
		enum Command : byte
		{
			/// <summary>
			/// Each value is the function code written as the command byte of a request frame;
			/// SetDateTime serves both SetDateTime and Synchronize, which differ only in where the
			/// time comes from.
			/// </summary>
			SetDateTime = 0,
			GetDateTime = 1,
			SetEnergyCounter = 3,
			SetConfiguration = 9,
			GetConfiguration = 10,
			GetInfo = 11,
			CheckAccumulator = 13,
			ClearMemory = 14,
			GetRecord = 16
		}

		/// <summary>
		///		Reasons for connection closed.
		/// </summary>
		public enum DisconnectReason
		{
			/// <summary>
			///		Device removed.
			/// </summary>
			DeviceRemoved,
			/// <summary>
			///		Disconnected by user.
			/// </summary>
			DisconnectedByUser
		}

		/// <summary>
		///		Methods that can be executed asynchronously.
		/// </summary>
		delegate void DisconnectDelegate();
		/// <summary>
		/// Each delegate matches one *Task method so the public wrapper can start it with
		/// BeginInvoke; the bool result is read by the completion callback through EndInvoke.
		/// </summary>
		delegate bool ConnectDelegate();
		delegate bool SetDateTimeDelegate(DateTime dateTime);
		delegate bool GetDateTimeDelegate();
		delegate bool SetConfigurationDelegate(Configuration configuration);
		delegate bool GetConfigurationDelegate();
		delegate bool GetInfoDelegate();
		delegate bool GetRecordsDelegate();
		delegate bool SynchronizeDelegate();
		delegate bool CheckAccumulatorChargeDelegate();
		delegate bool ClearMemoryDelegate();

		/// <summary>
		///		Creates a partially installed instance of the <see cref="Rem2xx"/> class.
		/// </summary>
		public Rem2xx()
		{
			// The record collection is bound to the initial configuration instance; GetRecordsTask
			// rebinds it to the current configuration before each download.
			records = new RecordCollection(configuration);
			InitializeComponent();
		}

		/// <summary>
		///		Creates a partially installed instance of the <see cref="Rem2xx"/> class.
		/// </summary>
		public Rem2xx(System.ComponentModel.IContainer container)
		{
			// Adding to the container makes the container's disposal call Dispose, which closes
			// the port and stops polling.
			container.Add(this);
			records = new RecordCollection(configuration);
			InitializeComponent();
		}
		
		/// <summary>
		///		Collection of records.
		/// </summary>
		[Browsable(false)]
		public RecordCollection Records { get { return records; } }
		
		/// <summary>
		///		Connection indicator.
		/// </summary>
		[Browsable(false)]
		public bool IsConnected { get { return isConnected; } }
		
		/// <summary>
		///		Indicates Date and Time. 
		/// </summary>
		[Browsable(false)]
		public DateTime DateTime { get { return dateTime; } }
		
		/// <summary>
		///		Indicates configuration.
		/// </summary>
		[Browsable(false)]
		public Configuration Configuration { get { return configuration; } set 
			{ if (value != null)
				configuration = value; 
			  else 
				throw new ArgumentNullException("Configuration"); } }
		
		/// <summary>
		///		Indicates recorder information.
		/// </summary>
		[Browsable(false)]
		public Info Info { get { return info; } }

		/// <summary>
		///		Indicates or changes a communication port
		/// </summary>
		/// <value>
		///		Communication port name
		/// </value>
		/// <remarks>
		///		Default value of the <see cref="SerialPortName"/> is COM1.
		/// </remarks>
		[DefaultValue("COM1")]
		[Description("The name of the communication port to open")]
		public string SerialPortName 
		{ 
			get { return serialPort.PortName; }
			set
				{
				// SerialPort refuses a new name while the port is open, so the name should only be
				// changed while disconnected; the change event fires only after the assignment
				// succeeds.
				if (serialPort.PortName != value)
					{ serialPort.PortName = value; OnSerialPortNameChanged(); }
				}
		}

		#region Communication

		/// <summary>
		///		Writes a frame to a communication port.
		/// </summary>
		/// <param name="frame">
		///		Frame to send.
		/// </param>
		void WriteFrame(CommunicationFrame frame)
		{
			// Flushes the underlying stream before writing, so bytes still buffered from an
			// earlier request are pushed out before the new frame.
			serialPort.BaseStream.Flush();
			serialPort.Write(frame.Frame, 0, frame.Size);
		}

		/// <summary>
		///		Reads a frame from the communication port.
		/// </summary>
		/// <param name="size">
		///		Frame size.
		///	</param>
		/// <returns>
		///		Read frame.
		/// </returns>
		CommunicationFrame ReadFrame(int size)
		{
			// Reads exactly size bytes one at a time; each ReadByte waits at most ReadTimeout, so
			// a missing or short reply ends in a TimeoutException that the Internal* callers turn
			// into TransmissionStatus.TimeOut.
			byte[] result = new byte[size];
			for (int i = 0; i < size; i++)
				result[i] = (byte)serialPort.ReadByte();
			return new CommunicationFrame(result);
		}
		#endregion

		#region Connect

		/// <summary>
		///		Produce a connection to the device.
		/// </summary>
		/// <remarks>
		///		This function opens a <see cref="SerialPortName"/> on which
		///		the device is connected and reads all atributes from it.
		///		If the operation is sucessful, <see cref="IsConnected"/>
		///		property is set to <b>true</b>.
		/// </remarks>
		public void Connect()
		{
			// Does nothing when already connected; otherwise raises Connecting on the caller's
			// thread and returns at once, with the outcome reported later by Connected or by
			// TransmissionError with NotConnected.
			if (!isConnected)
			{
				OnConnecting();
				ConnectDelegate asyncCall = new ConnectDelegate(ConnectTask);
				asyncCall.BeginInvoke(new AsyncCallback(ConnectTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool ConnectTask()
		{
			try
			{
				// ConnectTask takes no lock: isConnected is still false, so every other task
				// returns false without sending, and the polling thread does not exist yet.
				serialPort.Open();
				// This waits one second after opening, before the first request.
				Thread.Sleep(1000);
				// Configuration, info, clock and accumulator are read in turn; the first reply
				// whose status is not Ok closes the port and fails the connect, so a partial
				// connect never sets isConnected.
				configuration = InternalGetConfiguration();
				if (transmissionStatus != TransmissionStatus.Ok)
				{
					serialPort.Close();
					return false;
				}
				info = InternalGetInfo();
				if (transmissionStatus != TransmissionStatus.Ok)
				{
					serialPort.Close();
					return false;
				}
				dateTime = InternalGetDateTime();
				if (transmissionStatus != TransmissionStatus.Ok)
				{
					serialPort.Close();
					return false;
				}
				double voltage = InternalCheckAccumulatorCharge();
				if (transmissionStatus != TransmissionStatus.Ok)
				{
					serialPort.Close();
					return false;
				}

				// isConnected is set and polling is started only after every initial request
				// succeeded, and the counter is reset before Connected is raised.
				isConnected = true;
				checkConnectionThread = new Thread(new ThreadStart(CheckConnectionTask));
				checkConnectionThread.Start();
				transmissionsInProgress = 0;
				OnConnected();
				OnAccumulatorTestCompleted(new AccumulatorTestEventArgs(voltage));
				return true;
			}
			catch (Exception)
			{
				// Failures outside the Internal* exchanges, such as Open failing on a missing or
				// busy port, also land here and fail the connect.
				serialPort.Close();
				return false;
			}
		}

		// Internal delegate function callback.
		void ConnectTaskCompleted(IAsyncResult asyncResult)
		{
			// The IAsyncResult from a delegate's BeginInvoke is an AsyncResult whose AsyncDelegate
			// is the delegate that was invoked; EndInvoke on it yields the bool returned by
			// ConnectTask.
			ConnectDelegate caller = (ConnectDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			if (!caller.EndInvoke(asyncResult))
			{
				TransmissionErrorEventArgs args = new TransmissionErrorEventArgs(TransmissionStatus.NotConnected);
				OnTransmissionError(args);
				// Retry restarts the same ConnectTask with this method as its callback again, so a
				// handler that keeps choosing Retry keeps trying with no limit.
				if (args.Retry)
					caller.BeginInvoke(new AsyncCallback(ConnectTaskCompleted), null);
			}
		}
		#endregion

		#region Check connection

		// Internal thread function.
		void CheckConnectionTask()
		{
			// tries counts consecutive failed clock reads and resets to zero on the first good
			// one.
			int tries = 0;
			DateTime dateTime;
			Info info;
			try
			{
				// Runs until three failures disconnect it or DisconnectTask or Dispose aborts the
				// thread; the ThreadAbortException is caught at the bottom so the thread ends
				// quietly.
				while (true)
				{
					// Each polling pass holds the transmission lock for its two requests. Other
					// requests run during the 700 ms sleep between passes.
					lock (transmission)
					{
						dateTime = InternalGetDateTime();
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							tries = 0;
							if (this.dateTime != dateTime)
							{
								this.dateTime = dateTime;
								OnDateTimeChanged();
							}
						}
						else
						{
							// A failed read skips the info request and the sleep because continue
							// leaves the lock block and loops at once; with a one-second read
							// timeout, three missing replies end the connection in roughly three
							// seconds.
							tries++;
							if (tries >= 3)
							{
								isConnected = false;
								serialPort.Close();
								OnDisconnected(new DisconnectedEventArgs(DisconnectReason.DeviceRemoved));
								return;
							}
							else
								continue;
						}
						// Info is polled only after a good clock read; a failed info read is
						// ignored and does not count toward tries.
						info = InternalGetInfo();
						if ((transmissionStatus == TransmissionStatus.Ok)
							&& (this.info != info))
						{
							this.info = info;
							OnInfoChanged();
						}
					}
					// The sleep runs outside the lock, giving queued operations their chance to
					// take the transmission lock between polling passes.
					Thread.Sleep(700);
				}
			}
			catch (ThreadAbortException) { }
		}
		#endregion

		#region Disconnect
		/// <summary>
		///		Disconnects device from the communication port.
		///	</summary>
		/// <remarks>
		///		If sucessfull, <see cref="IsConnected"/> is set to <b>false</b>.
		///		If you work with a <see cref="RecordCollection"/> don't forget
		///		to call <see cref="SavePrn"/> or <see cref="SaveR2X"/> before disconnecting!
		/// </remarks>
		public void Disconnect()
		{
			// The Disconnecting handler sees how many operations are in flight and can cancel;
			// otherwise the close runs on a pool thread and Disconnected follows when it finishes.
			if (isConnected)
			{
				DisconnectingEventArgs args = new DisconnectingEventArgs(transmissionsInProgress);
				OnDisconnecting(args);
				if (!args.Cancel)
				{
					DisconnectDelegate asyncCall = new DisconnectDelegate(DisconnectTask);
					asyncCall.BeginInvoke(new AsyncCallback(DisconnectTaskCompleted), null);
				}
			}
		}

		// Internal delegate function.
		void DisconnectTask()
		{
			// Taking the transmission lock waits for the exchange in progress to finish, so the
			// port is never closed in the middle of a frame.
			lock (transmission)
			{
				// Aborting the polling thread ends its loop through the ThreadAbortException it
				// catches.
				checkConnectionThread.Abort();
				isConnected = false;
				serialPort.Close();
			}
		}

		// Internal delegate function callback.
		void DisconnectTaskCompleted(IAsyncResult asyncResult)
		{
			// Runs after DisconnectTask returns, so subscribers see IsConnected already false.
			OnDisconnected(new DisconnectedEventArgs(DisconnectReason.DisconnectedByUser));
		}
		#endregion

		#region Date and Time
		void InternalSetDateTime(DateTime dateTime)
		{
			// The six message bytes run from seconds up to year, each converted by Bcd.FromDec.
			byte[] message = new byte[6];
				message[0] = Bcd.FromDec(dateTime.Second);
				message[1] = Bcd.FromDec(dateTime.Minute);
				message[2] = Bcd.FromDec(dateTime.Hour);
				message[3] = Bcd.FromDec(dateTime.Day);
				message[4] = Bcd.FromDec(dateTime.Month);
				// Only the last two year digits are sent; readers add 2000 back, so only years
				// 2000 to 2099 round-trip.
				message[5] = Bcd.FromDec(dateTime.Year % 100);
			CommunicationFrame frame = new CommunicationFrame((byte)Command.SetDateTime, message);
			try
			{
				WriteFrame(frame);
				// The reply carries no data and is judged only by its CRC.
				frame = ReadFrame(5);
				transmissionStatus = frame.IsCrcOk ? TransmissionStatus.Ok : TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			}

		/// <summary>
		///		Sets date and time.
		/// </summary>
		/// <param name="dateTime">
		///		New date and time value.
		/// </param>
		public void SetDateTime(DateTime dateTime)
		{
			// Calls made while disconnected are dropped silently and raise no event; the counter
			// is incremented before the task starts and decremented by its callback.
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				SetDateTimeDelegate asyncCall = new SetDateTimeDelegate(SetDateTimeTask);
				asyncCall.BeginInvoke(dateTime, new AsyncCallback(SetDateTimeTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool SetDateTimeTask(DateTime dateTime)
		{
			bool tryagain;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					// Repeats the same request for as long as the error handler sets Retry; the
					// method's result is the status of the last attempt.
					do
					{
						tryagain = false;
						InternalSetDateTime(dateTime);
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							// On success the value sent becomes the stored clock, and the event
							// fires only when it differs from the previous value.
							if (this.dateTime != dateTime)
							{
								this.dateTime = dateTime;
								OnDateTimeChanged();
							}
						}
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void SetDateTimeTaskCompleted(IAsyncResult asyncResult)
		{
			// EndInvoke completes the asynchronous call before the counter is decremented, so
			// Disconnecting counts this operation until its task has returned.
			SetDateTimeDelegate caller = (SetDateTimeDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}

		DateTime InternalGetDateTime()
		{
			// On any failure the default DateTime is returned; callers must check
			// transmissionStatus rather than the value.
			DateTime result = new DateTime();
			CommunicationFrame frame = new CommunicationFrame((byte)Command.GetDateTime, null);
			try
			{
				WriteFrame(frame);
				// The eleven-byte reply holds the six clock bytes at Message[0] to Message[5], in
				// the same seconds-to-year order that InternalSetDateTime sends.
				frame = ReadFrame(11);
				if (frame.IsCrcOk)
				{
					try
					{
						int year = 2000 + Bcd.ToDec(frame.Message[5]);
						int month = Bcd.ToDec(frame.Message[4]);
						int day = Bcd.ToDec(frame.Message[3]);
						int hour = Bcd.ToDec(frame.Message[2]);
						int minute = Bcd.ToDec(frame.Message[1]);
						int second = Bcd.ToDec(frame.Message[0]);
						// Bytes that decode to an impossible date make the DateTime constructor
						// throw, which the inner catch reports as DataError rather than Error.
						result = new DateTime(year, month, day, hour, minute, second);
						transmissionStatus = TransmissionStatus.Ok;
					}
					catch
						{ transmissionStatus = TransmissionStatus.DataError; }
				}
				else
					transmissionStatus = TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			return result;
		}

		/// <summary>
		///		Requests date and time and set acquired value to <see cref="DateTime"/>.
		/// </summary>
		public void GetDateTime()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				GetDateTimeDelegate asyncCall = new GetDateTimeDelegate(GetDateTimeTask);
				asyncCall.BeginInvoke(new AsyncCallback(GetDateTimeTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool GetDateTimeTask()
		{
			bool tryagain;
			DateTime dateTime;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						dateTime = InternalGetDateTime();
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							if (this.dateTime != dateTime)
							{
								this.dateTime = dateTime;
								OnDateTimeChanged();
							}
						}
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void GetDateTimeTaskCompleted(IAsyncResult asyncResult)
		{
			GetDateTimeDelegate caller = (GetDateTimeDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion

		#region Configuration
		void InternalSetConfiguration(Configuration configuration)
		{
			// Serializes the configuration with Get and writes it the same way WriteFrame does,
			// flushing first; only the CRC of the five-byte reply decides success.
			CommunicationFrame frame = new CommunicationFrame((byte)Command.SetConfiguration, configuration.Get());
			try
			{		
				serialPort.BaseStream.Flush();
				serialPort.Write(frame.Frame, 0, frame.Size);
				frame = ReadFrame(5);
				transmissionStatus = frame.IsCrcOk ? TransmissionStatus.Ok : TransmissionStatus.CrcError;		
				
			}
			catch(TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch(Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
		}

		/// <summary>
		///		Sets configuration.
		/// </summary>
		/// <param name="configuration">
		///		New configuration.
		/// </param>
		public void SetConfiguration(Configuration configuration)
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				SetConfigurationDelegate asyncCall = new SetConfigurationDelegate(SetConfigurationTask);
				asyncCall.BeginInvoke(configuration, new AsyncCallback(SetConfigurationTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool SetConfigurationTask(Configuration configuration)
		{
			bool tryagain;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						InternalSetConfiguration(configuration);
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							// On success the argument object itself becomes the stored
							// configuration, so a caller that later modifies it changes what
							// Configuration returns.
							if (this.configuration != configuration)
							{
								this.configuration = configuration;
								OnConfigurationChanged();
							}
						}
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void SetConfigurationTaskCompleted(IAsyncResult asyncResult)
		{
			SetConfigurationDelegate caller = (SetConfigurationDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}

		Configuration InternalGetConfiguration()
		{
			Configuration result = new Configuration();
			CommunicationFrame frame = new CommunicationFrame((byte)Command.GetConfiguration, null);
			try
			{
				WriteFrame(frame);
				// Each reply size here is five bytes longer than the data it carries: 128 for the
				// 123-byte configuration, 43 for the 38-byte info and RecordLength plus five for a
				// record, matching the block sizes of the R2X file.
				frame = ReadFrame(128);
				if (frame.IsCrcOk)
				{
					try
					{
						result = new Configuration(frame.Message);
						transmissionStatus = TransmissionStatus.Ok;
					}
					catch
						{ transmissionStatus = TransmissionStatus.DataError; }
				}
				else
					transmissionStatus = TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			return result;
		}

		/// <summary>
		///		Requests configuration and set acquired value to <see cref="Configuration"/>.
		/// </summary>
		public void GetConfiguration()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				GetConfigurationDelegate asyncCall = new GetConfigurationDelegate(GetConfigurationTask);
				asyncCall.BeginInvoke(new AsyncCallback(GetConfigurationTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool GetConfigurationTask()
		{
			bool tryagain;
			Configuration configuration;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						configuration = InternalGetConfiguration();
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							if (this.configuration != configuration)
							{
								this.configuration = configuration;
								OnConfigurationChanged();
							}
						}
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void GetConfigurationTaskCompleted(IAsyncResult asyncResult)
		{
			GetConfigurationDelegate caller = (GetConfigurationDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion
		#region Info
		Info InternalGetInfo()
		{
			Info result = new Info();
			CommunicationFrame frame = new CommunicationFrame((byte)Command.GetInfo, null);
			try
			{
				WriteFrame(frame);
				frame = ReadFrame(43);
				if (frame.IsCrcOk)
				{
					try
					{
						result = new Info(frame.Message);
						transmissionStatus = TransmissionStatus.Ok;
					}
					catch
						{ transmissionStatus = TransmissionStatus.DataError; }
				}
				else
					transmissionStatus = TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			return result;
		}

		/// <summary>
		///		Requests recorder information and set acquired value to <see cref="Info"/>.
		/// </summary>
		public void GetInfo()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				GetInfoDelegate asyncCall = new GetInfoDelegate(GetInfoTask);
				asyncCall.BeginInvoke(new AsyncCallback(GetInfoTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool GetInfoTask()
		{
			bool tryagain;
			Info info;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						info = InternalGetInfo();
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							if (this.info != info)
							{
								this.info = info;
								OnInfoChanged();
							}
						}
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void GetInfoTaskCompleted(IAsyncResult asyncResult)
		{
			GetInfoDelegate caller = (GetInfoDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion

		#region Records
		Record InternalGetRecord(int index, RecordCollection collection)
		{
			Record result = new Record();
			byte[] message = new byte[4];
			// The record index is sent as three bytes, least significant first: index 70000, which
			// is 0x011170, goes out as 0x70, 0x11, 0x01; indexes above 0xFFFFFF lose their upper
			// bits. The fourth byte is always 1.
			message[0] = (byte)index;
			message[1] = (byte)(index >> 8);
			message[2] = (byte)(index >> 16);
			message[3] = 1;
			CommunicationFrame frame = new CommunicationFrame((byte)Command.GetRecord, message);
			try
			{
				WriteFrame(frame);
				// The reply size depends on the stored configuration's RecordLength, so records
				// must be read with the configuration the device reported.
				frame = ReadFrame(configuration.RecordLength + 5);
				if (frame.IsCrcOk)
				{
					try
					{
						// The record is built against the collection it will join, so it decodes
						// with that collection's configuration.
						result = new Record(frame.Message, collection);
						transmissionStatus = TransmissionStatus.Ok;
					}
					catch
						{ transmissionStatus = TransmissionStatus.DataError; }
				}
				else
					transmissionStatus = TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			return result;
		}

		RecordCollection InternalGetRecords()
		{
			// Reads records 1 to info.SavedRecords with no events and no retries, stopping at the
			// first failure and returning the records read before it.
			RecordCollection records = new RecordCollection(configuration);
			Record record;
			for (int i = 1; i <= info.SavedRecords; i++)
			{
				record = InternalGetRecord(i, records);
				if (transmissionStatus != TransmissionStatus.Ok)
					break;
				records.Add(record);
			}
			return records;
		}

		/// <summary>
		///		Requests all records and set acquired value to <see cref="Records"/>.
		/// </summary>
		public void GetRecords()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				GetRecordsDelegate asyncCall = new GetRecordsDelegate(GetRecordsTask);
				asyncCall.BeginInvoke(new AsyncCallback(GetRecordsTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool GetRecordsTask()
		{
			bool ignoreToAll;
			lock (transmission)
			{
				if (isConnected)
				{
					ignoreToAll = false;
					// Rebinding and clearing the shared collection before reading means
					// subscribers see an empty Records as soon as a download starts.
					records.Configuration = configuration;
					records.Clear();
					OnTransmissionBegin(new TransmissionEventArgs(Direction.Read));
					DateTime progressStarted = DateTime.Now;
					TimeSpan remainingTime = new TimeSpan();
					Record record;
					TransmissionProgressChangedEventArgs progressArgs;
					TransmissionErrorEventArgs errorArgs;
					// Record numbers run from 1 to info.SavedRecords; zero saved records raises
					// TransmissionBegin and TransmissionEnd only, and the result is the status
					// left by the last earlier exchange.
					for (int i = 1; i <= info.SavedRecords; i++)
					{
						// Every 32 records, at i = 1, 33, 65 and so on, the time spent on the last
						// 32 gives a per-record cost that is scaled to the records still to read,
						// plus one second. If records 1 to 32 took 3.2 s and 100 are saved, at i =
						// 33 the estimate is 67 × 0.1 s + 1 s = 7.7 s; at i = 1 it is about one
						// second.
						if (i % 32 == 1)
						{
							TimeSpan diff = (DateTime.Now - progressStarted);
							remainingTime = new TimeSpan(diff.Ticks / 32 * (info.SavedRecords - i)).Add(new TimeSpan(0, 0, 1));
							progressStarted = DateTime.Now;
						}
						record = InternalGetRecord(i, records);
						if (transmissionStatus == TransmissionStatus.Ok)
						{
							records.Add(record);
							// Progress is an integer percentage: record 33 of 100 gives 33, and
							// the last record always gives 100.
							progressArgs = new TransmissionProgressChangedEventArgs(100 * i / info.SavedRecords, remainingTime);
							OnTransmissionProgressChanged(progressArgs);
							if (progressArgs.Cancel)
								break;
						}
						else if (transmissionStatus == TransmissionStatus.TimeOut)
						{
							// A timeout offers only two choices, Retry to decrement i and read the
							// same record again, or any other answer to stop the download.
							errorArgs = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(errorArgs);
							if (errorArgs.Retry)
								i--;
							else
								break;
						}
						else
						{
							// For CRC, data and other errors the handler's flags are checked as
							// Cancel, Retry, Ignore, IgnoreToAll. Ignore and IgnoreToAll skip the
							// record without adding it; after IgnoreToAll, later non-timeout
							// failures are skipped without raising the event.
							if (!ignoreToAll)
							{
								errorArgs = new TransmissionErrorEventArgs(transmissionStatus);
								OnTransmissionError(errorArgs);
								if (errorArgs.Cancel)
									break;
								else if (errorArgs.Retry)
									i--;
								else if (errorArgs.Ignore) { }
								else if (errorArgs.IgnoreToAll)
									ignoreToAll = true;
								else
									break;
							}
						}
					}
					// The time of this download is stored for SaveR2X even when it stopped early.
					recordsReceived = DateTime.Now;
					OnTransmissionEnd(new TransmissionEventArgs(Direction.Read));
					// The result reflects only the last exchange, so a download that skipped bad
					// records but ended on a good one returns true.
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void GetRecordsTaskCompleted(IAsyncResult asyncResult)
		{
			GetRecordsDelegate caller = (GetRecordsDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion

		#region Syncronize
		void InternalSynchronize()
		{
			// Sends the PC's local time, taken at the moment of the call, using the same command
			// and byte layout as InternalSetDateTime.
			DateTime dateTime = DateTime.Now;
			byte[] message = new byte[6];
				message[0] = Bcd.FromDec(dateTime.Second);
				message[1] = Bcd.FromDec(dateTime.Minute);
				message[2] = Bcd.FromDec(dateTime.Hour);
				message[3] = Bcd.FromDec(dateTime.Day);
				message[4] = Bcd.FromDec(dateTime.Month);
				message[5] = Bcd.FromDec(dateTime.Year % 100);
			CommunicationFrame frame = new CommunicationFrame((byte)Command.SetDateTime, message);
			try
			{
				WriteFrame(frame);
				frame = ReadFrame(5);
				transmissionStatus = frame.IsCrcOk ? TransmissionStatus.Ok : TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
		}

		/// <summary>
		///		Sets recorder's date and time to value of the PC.
		/// </summary>
		public void Synchronize()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				SynchronizeDelegate asyncCall = new SynchronizeDelegate(SynchronizeTask);
				asyncCall.BeginInvoke(new AsyncCallback(SynchronizeTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool SynchronizeTask()
		{
			bool tryagain;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						InternalSynchronize();
						if (transmissionStatus == TransmissionStatus.Ok)
							OnSynchronized();
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void SynchronizeTaskCompleted(IAsyncResult asyncResult)
		{
			SynchronizeDelegate caller = (SynchronizeDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion

		#region Accumulator
		double InternalCheckAccumulatorCharge()
		{
			double result = 0;
			CommunicationFrame frame = new CommunicationFrame((byte)Command.CheckAccumulator, null);
			try
			{
				WriteFrame(frame);
				frame = ReadFrame(9);
				if (frame.IsCrcOk)
				{
					try
					{
						// The voltage is the little-endian 16-bit value of Message[2] and
						// Message[3] in hundredths: Message[3] = 0x04 and Message[2] = 0xB0 give
						// 0x04B0 = 1200, so 12.00.
						result = ((frame.Message[3] << 8) + frame.Message[2]) / 100.0;
						transmissionStatus = TransmissionStatus.Ok;
					}
					catch
						{ transmissionStatus = TransmissionStatus.DataError; }
				}
				else
					transmissionStatus = TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
			return result;
		}

		/// <summary>
		///		Requests accumulators charge and passes acquired value with the 
		///		<see cref="AccumulatorTestCompleted"/> event.
		/// </summary>
		public void CheckAccumulatorCharge()
		{
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				CheckAccumulatorChargeDelegate asyncCall = new CheckAccumulatorChargeDelegate(CheckAccumulatorChargeTask);
				asyncCall.BeginInvoke(new AsyncCallback(CheckAccumulatorChargeTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool CheckAccumulatorChargeTask()
		{
			bool tryagain;
			double voltage;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						voltage = InternalCheckAccumulatorCharge();
						if (transmissionStatus == TransmissionStatus.Ok)
							OnAccumulatorTestCompleted(new AccumulatorTestEventArgs(voltage));
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void CheckAccumulatorChargeTaskCompleted(IAsyncResult asyncResult)
		{
			CheckAccumulatorChargeDelegate caller = (CheckAccumulatorChargeDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion
		#region Clear memory
		/// <summary>
		/// Same exchange shape as the other plain commands: no data is sent and only the CRC of the
		/// five-byte reply decides success.
		/// </summary>
		void InternalClearMemory()
		{
			CommunicationFrame frame = new CommunicationFrame((byte)Command.ClearMemory, null);
			try
			{
				WriteFrame(frame);
				frame = ReadFrame(5);
				transmissionStatus = frame.IsCrcOk ? TransmissionStatus.Ok : TransmissionStatus.CrcError;
			}
			catch (TimeoutException)
				{ transmissionStatus = TransmissionStatus.TimeOut; }
			catch (Exception)
				{ transmissionStatus = TransmissionStatus.Error; }
		}

		/// <summary>
		///		Clears recorder's EPROM
		/// </summary>
		public void ClearMemory()
		{
			// The stored Records, Info and other fields are not changed here; they reflect the
			// device only after they are read again.
			if (isConnected)
			{
				Interlocked.Increment(ref transmissionsInProgress);
				ClearMemoryDelegate asyncCall = new ClearMemoryDelegate(ClearMemoryTask);
				asyncCall.BeginInvoke(new AsyncCallback(ClearMemoryTaskCompleted), null);
			}
		}

		// Internal delegate function.
		bool ClearMemoryTask()
		{
			bool tryagain;
			TransmissionErrorEventArgs args;
			lock (transmission)
			{
				if (isConnected)
				{
					do
					{
						tryagain = false;
						InternalClearMemory();
						if (transmissionStatus == TransmissionStatus.Ok)
							OnClearMemoryCompleted();
						else
						{
							args = new TransmissionErrorEventArgs(transmissionStatus);
							OnTransmissionError(args);
							tryagain = args.Retry;
						}
					} while (tryagain);
					return transmissionStatus == TransmissionStatus.Ok;
				}
				else
					return false;
			}
		}

		// Internal delegate function callback.
		void ClearMemoryTaskCompleted(IAsyncResult asyncResult)
		{
			ClearMemoryDelegate caller = (ClearMemoryDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)asyncResult).AsyncDelegate;
			caller.EndInvoke(asyncResult);
			Interlocked.Decrement(ref transmissionsInProgress);
		}
		#endregion

		#region Save Atributes

		public void SavePrn(string path)
		{
			StreamWriter fs = null;
			try
			{
				// Writes the configuration line, then one line per record; exceptions are rethrown
				// unchanged and the finally block closes whichever writer is open.
				fs = File.CreateText(path);
				int index = 1;
				int count = 1;
				fs.WriteLine(configuration.ConvertToPrn());
				foreach (Record record in records)
				{
					// After every 60000 records a new file is started with the same configuration
					// line: record 60001 goes to the path stem plus 1 plus the extension, record
					// 120001 to the stem plus 2, and so on.
					if ((index % 60000 == 1) && (index > 1))
					{
						fs.Close();
						fs = null;
						fs = File.CreateText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path) + count.ToString() + System.IO.Path.GetExtension(path)));
						fs.WriteLine(configuration.ConvertToPrn());
						count++;
					}
					// Each line is the record's running number across all files, a semicolon and
					// the record's own text form.
					fs.WriteLine(index.ToString() + ";" + record.ConvertToPrn());
					index++;
				}
			}
			catch
				{ throw; }
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}

		public void SaveR2X(string path)
		{
			FileStream fs = null;
			try
			{
				// The file holds the info bytes, the configuration bytes, each record's bytes, six
				// BCD bytes of the download time from seconds to year, and a three-byte record
				// count; before any download the field's initial value is written as the time.
				fs = File.Create(path);
				fs.Write(info.Get(), 0, info.Get().Length);
				fs.Write(configuration.Get(), 0, configuration.Get().Length);
				foreach (Record record in this.Records)
				{
					fs.Write(record.Get(), 0, record.Get().Length);
				}
				fs.WriteByte(Bcd.FromDec(recordsReceived.Second));
				fs.WriteByte(Bcd.FromDec(recordsReceived.Minute));
				fs.WriteByte(Bcd.FromDec(recordsReceived.Hour));
				fs.WriteByte(Bcd.FromDec(recordsReceived.Day));
				fs.WriteByte(Bcd.FromDec(recordsReceived.Month));
				fs.WriteByte(Bcd.FromDec(recordsReceived.Year % 100));
				// The count is stored least significant byte first in three bytes, so counts above
				// 0xFFFFFF are cut to their lower 24 bits.
				fs.WriteByte((byte)records.Count);
				fs.WriteByte((byte)(records.Count >> 8));
				fs.WriteByte((byte)(records.Count >> 16));
			}
			catch
				{ throw; }
			finally
			{
				if (fs != null)
					fs.Close();
			}
		}
		#endregion

		#region Convert
		/// <summary>
		/// Static: the conversion works from the file alone and writes the same text layout as
		/// SavePrn, including the 60000-record file split.
		/// </summary>
		public static void ConvertR2xToPrn(string pathR2x, string pathPrn)
		{
			Info info = new Info();
			Configuration configuration = new Configuration();
			RecordCollection records = new RecordCollection(configuration);
			byte[] buff;
			FileStream fs = null;
			try
			{
				fs = File.OpenRead(pathR2x);
				// read info
				buff = new byte[38];
				// The reader takes fixed blocks of 38 info bytes and 123 configuration bytes from
				// the start of the file, and the configuration read here sets the record length
				// for the rest.
				fs.Read(buff, 0, buff.Length);
				info = new Info(buff);
				// read configuration
				buff = new byte[123];
				fs.Read(buff, 0, buff.Length);
				configuration = new Configuration(buff);
				// read records
				buff = new byte[configuration.RecordLength];
				records = new RecordCollection(configuration);
				// The record count comes from the file length minus the info, configuration and
				// nine-byte trailer, not from the stored count bytes: with RecordLength 20 and a
				// 370-byte file, (370 − 38 − 123 − 9) / 20 = 10 records. A partial last record is
				// dropped by the integer division.
				int read = ((int)fs.Length - 38 - 123 - 9) / configuration.RecordLength;
				Record record;
				for (int l = 0; l < read; l++)
				{
					fs.Read(buff, 0, buff.Length);
					record = new Record(buff, records);
					records.Add(record);
				}
			}
			catch
				{ throw; }
			finally
			{
				if (fs != null)
					fs.Close();
			}

			StreamWriter fsw = null;
			try
			{
				// Errors while reading the R2X file are rethrown as they are, while errors while
				// writing the text files are rethrown as IOException wrapping the original.
				fsw = File.CreateText(pathPrn);
				int index = 1;
				int count = 1;
				fsw.WriteLine(configuration.ConvertToPrn());
				foreach (Record record in records)
				{
					if ((index % 60000 == 1) && (index > 1))
					{
						fsw.Close();
						fsw = File.CreateText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pathPrn), System.IO.Path.GetFileNameWithoutExtension(pathPrn) + count.ToString() + System.IO.Path.GetExtension(pathPrn)));
						fsw.WriteLine(configuration.ConvertToPrn());
						count++;
					}
					fsw.WriteLine(index.ToString() + ";" + record.ConvertToPrn());
					index++;
				}
			}
			catch(Exception e)
				{ throw new IOException(e.Message, e); }
			finally
			{
				if (fsw != null)
					fsw.Close();
			}
		}
		#endregion

		/// <summary>
		/// Does the same cleanup as DisconnectTask but on the calling thread, without taking the
		/// transmission lock and without raising Disconnected; disposing components also disposes
		/// the serial port.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (isConnected)
				{
					this.checkConnectionThread.Abort();
					this.isConnected = false;
					serialPort.Close();
				}
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Ok is the only success value; TimeOut comes from a TimeoutException, CrcError from a
		/// reply that fails its CRC, DataError from a reply whose contents cannot be decoded, Error
		/// from any other exception, and NotConnected only from a failed connect.
		/// </summary>
		public enum TransmissionStatus
		{
			Ok,
			CrcError,
			TimeOut,
			Error,
			DataError,
			NotConnected
		}

		System.ComponentModel.IContainer components;

		/// <summary>
		/// Builds the serial port with its defaults: 38400 baud, the COM1 default that
		/// SerialPortName advertises, and one-second read and write timeouts that bound every
		/// single byte of a reply.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.serialPort = new System.IO.Ports.SerialPort(this.components);
			// 
			// serialPort
			// 
			this.serialPort.BaudRate = 38400;
			this.serialPort.PortName = "COM1";
			this.serialPort.ReadTimeout = 1000;
			this.serialPort.WriteTimeout = 1000;
		}
	}
}

/*
 * Holds the settings for one capture run: where frames come from, the frame size, the recorded
 * input events, the animation to play, and how the result is written (an AVI with codec settings,
 * or numbered image files). The constructor and Deserialize both start with Init, so any value the
 * stream does not carry keeps its default. Serialization writes a version, then a bit mask of
 * sections, then each selected section in a fixed order that Deserialize reads back the same way.
 * The events list is read as an array and only becomes an ArrayList in the deserialization
 * callback. The static and instance file helpers wrap VBinaryFormatter around a file or stream.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Sys
{
	/// <remarks>
	/// Serialization ist not upwards compatible
	/// </remarks>
	public class PlayoutConfig : IVSerializable, IDeserializationCallback
	{
		#region Fields

		public PlayoutSource Source;

		public int Width;
		public int Height;

		public bool DoNotFireSceneEvents;

		public PlayoutCaptureEvents CapturedEvents;
		public ArrayList CapturedEventsList;

		/// <summary>
        /// Capture Duration
		/// </summary>
		public double CapturedTime;
		/// <summary>
        /// Profile (CaptureScene) Time when Capture was started
		/// </summary>
		public ulong CaptureStarted;
		/// <summary>
        /// Profile Time when Capture was started
		/// </summary>
        public ulong CaptureStartedReal;

		public string Animation;
		public string Slice;
		/// <summary>
        /// Speed in FPS at which the Profile is Captures
		/// </summary>
		public double Speed;

		public PlayoutOutput Output;

		/// <summary>
		/// Target FPS
		/// </summary>
		public double FPS;
		public PlayoutInterlacing Interlacing;
		public bool Alpha;

		/// <summary>
		/// Must fit in 32 bits: it is written with ToInt32, which throws an OverflowException in a
		/// 64-bit process if the value is larger.
		/// </summary>
		public IntPtr FourCC;
		public byte[] Config;
		public int Quality;
		/// <summary>
		/// Desired Data Rate in kbit/s.  If 0, ignored.
		/// </summary>
		public int DataRate;
		/// <summary>
		/// A value between 0 and 10 (10 being full temporal compression).  Set to 0 to ignore.
		/// </summary>
		public int Temporal;

		public string BaseFilename;
		public PlayoutImageFormat ImageFormat;

		#endregion Fields

        #region Properties
        /// <summary>
        /// Gives 0 when no list exists, as after Init or after reading a stream that held a null
        /// array.
        /// </summary>
        public int CapturedEventsCount
        {
            get
            {
                if (CapturedEventsList == null)
                    return 0;
                return CapturedEventsList.Count;
            }
        }
        #endregion Properties

        #region Constructors

        public PlayoutConfig()
		{
			Init();
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Sets the defaults that every field falls back to. Deserialize runs this first, so a
		/// section whose bit is clear in the stream leaves those fields at these values.
		/// </summary>
		private void Init()
		{
			Source = PlayoutSource.Interactive;

			Width = 640;
			Height = 480;

			DoNotFireSceneEvents = true;

			CapturedEvents = PlayoutCaptureEvents.WinKeys;
			CapturedEventsList = null;
			CapturedTime = 0.0;
			CaptureStarted = 0;
			CaptureStartedReal = 0;

			Animation = "";
			Slice = "";
			Speed = 10.0; //FPS

			Output = PlayoutOutput.AVI;

			FPS = 25;
			Interlacing = PlayoutInterlacing.None;
			Alpha = false;

			FourCC = IntPtr.Zero;
			Config = null;
			Quality = 100;
			DataRate = 0; // kBit
			Temporal = 0;

			BaseFilename = "Zalrafen";
			ImageFormat = PlayoutImageFormat.TIF;
		}

		#endregion Methods

        #region IVSerializable

        /// <summary>
        /// Each bit marks one section of the stream. All sets every bit, so any defined section
        /// passes its test.
        /// </summary>
        [Flags]
        private enum SerItems
        {
            None = 0x00,

            Source = 0x01,

            SourceINT = 0x02,
            SourceANIM = 0x04,

            Output = 0x10,

            OutputAVI = 0x20,
            OutputIMG = 0x40,

            All = 0xFF,
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            // Version 2 added DoNotFireSceneEvents to the Source section; Deserialize still
            // accepts version 1 streams.
            serializer.WriteVersion(2);

            // Every section is written, so the mask is always All. The stream holds no field
            // names, so each Write below must stay in the same order and type as its matching Read
            // in Deserialize.
            SerItems items = SerItems.All;
            serializer.Write((int)items);

            #region Source
            if ((items & SerItems.Source) != 0)
            {
                serializer.Write((int)Source);

                serializer.Write(Width);
                serializer.Write(Height);
                serializer.Write(DoNotFireSceneEvents);
            }
            #endregion

            #region Source - Interactive
            if ((items & SerItems.SourceINT) != 0)
            {
                serializer.Write((int)CapturedEvents);
                // A null list is written as a null array, which leaves CapturedEventsList null
                // after reading it back.
                object[] arr = CapturedEventsList == null ? null :
                    this.CapturedEventsList.ToArray();
                serializer.Write(arr);

                serializer.Write(this.CapturedTime);
                serializer.Write(this.CaptureStarted);
                serializer.Write(this.CaptureStartedReal);
            }
            #endregion

            #region Source - Animation
            if ((items & SerItems.SourceANIM) != 0)
            {
                serializer.Write(Animation);
                serializer.Write(Slice);
                serializer.Write(Speed);
            }
            #endregion

            #region Output
            if ((items & SerItems.Output) != 0)
            {
                serializer.Write((int)Output);
                serializer.Write(FPS);
                serializer.Write((int)Interlacing);

                serializer.Write(Alpha);
            }
            #endregion

            #region Output AVI
            if ((items & SerItems.OutputAVI) != 0)
            {
                serializer.Write(FourCC.ToInt32());
                serializer.Write(Config);
                serializer.Write(Quality);
                serializer.Write(DataRate);
                serializer.Write(Temporal);
            }
            #endregion

            #region Output IMG
            if ((items & SerItems.OutputIMG) != 0)
            {
                serializer.Write(BaseFilename);
                serializer.Write((int)ImageFormat);
            }
            #endregion
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            Init();

            // Keeps the version byte that the stream reports, so the Source section can tell
            // whether the boolean is present.
            byte version = deserializer.ReadVersion(2);

            // The mask decides which of the sections below are present. With a mask of 0x11, for
            // example, only the Source and Output sections would be read.
            SerItems items = (SerItems) deserializer.ReadInt32();

            #region Source
            if ((items & SerItems.Source) != 0)
            {
                Source = (PlayoutSource)deserializer.ReadInt32();

                Width = deserializer.ReadInt32();
                Height = deserializer.ReadInt32();
                // A version 1 stream stops after Height, so reading a boolean here would consume
                // the first value of the next section. Instead the flag is set to true, the same
                // value Init gives it.
                DoNotFireSceneEvents = version < 2 ? true : deserializer.ReadBoolean();
            }
            #endregion

            #region Source - Interactive
            if ((items & SerItems.SourceINT) != 0)
            {
                CapturedEvents = (PlayoutCaptureEvents) deserializer.ReadInt32();
                // Held as an array in a separate field. The ArrayList is built from it later, in
                // the deserialization callback.
                this._CapturedEventsList = (object[]) deserializer.ReadObject();

                CapturedTime = deserializer.ReadDouble();
                CaptureStarted = deserializer.ReadUInt64();
                CaptureStartedReal = deserializer.ReadUInt64();
            }
            #endregion

            #region Source - Animation
            if ((items & SerItems.SourceANIM) != 0)
            {
                Animation = deserializer.ReadString();
                Slice = deserializer.ReadString();
                Speed = deserializer.ReadDouble();
            }
            #endregion

            #region Output
            if ((items & SerItems.Output) != 0)
            {
                Output = (PlayoutOutput)deserializer.ReadInt32();
                FPS = deserializer.ReadDouble();
                Interlacing = (PlayoutInterlacing)deserializer.ReadInt32();
                Alpha = deserializer.ReadBoolean();
            }
            #endregion

            #region Output AVI
            if ((items & SerItems.OutputAVI) != 0)
            {
                FourCC = new IntPtr(deserializer.ReadInt32());
                Config = (byte[])deserializer.ReadObject();
                Quality = deserializer.ReadInt32();
                DataRate = deserializer.ReadInt32();
                Temporal = deserializer.ReadInt32();
            }
            #endregion

            #region Output IMG
            if ((items & SerItems.OutputIMG) != 0)
            {
                BaseFilename = deserializer.ReadString();
                ImageFormat = (PlayoutImageFormat) deserializer.ReadInt32();
            }
            #endregion
        }

        object[] _CapturedEventsList;
        /// <summary>
        /// When the stored array was null, CapturedEventsList keeps the null that Init gave it. The
        /// temporary array is cleared in either case so it is not kept alive.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            if (_CapturedEventsList != null)
                CapturedEventsList = new ArrayList(_CapturedEventsList);
            _CapturedEventsList = null;
        }
        #endregion IVSerializable

        #region File
        /// <summary>
        /// Opens the file read-only. The using block disposes the stream even if deserializing
        /// throws.
        /// </summary>
        public static PlayoutConfig FromFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return FromStream(stream);
        }
        public static PlayoutConfig FromStream(Stream stream)
        {
            VBinaryFormatter frm = new VBinaryFormatter();
            // Returns null, rather than throwing, if the root object in the stream is not a
            // PlayoutConfig.
            return frm.Deserialize(stream) as PlayoutConfig;
        }
        /// <summary>
        /// File.Create replaces any existing file at the path.
        /// </summary>
        public void ToFile(string path)
        {
            using (FileStream stream = File.Create(path))
                ToStream(stream);
        }
        public void ToStream(Stream stream)
        {
            VBinaryFormatter frm = new VBinaryFormatter();
            // The formatter drives the IVSerializable.Serialize method above to write the field
            // data.
            frm.Serialize(stream, this);
        }
        #endregion File
    }
}

/*
 * Defines the data contracts for the presenter settings. PresenterSettings is the root and owns
 * nested InkBoardSettings, CallRollSettings and TimerSettings objects, and each InkBoardSettings
 * owns two PenSettings. Only members marked [DataMember] take part in the contract. Property
 * initializers give a newly constructed object its starting values, and every nested object or
 * collection is created per instance.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RenlaVia.Utils
{
	/// <summary>
	/// Width starts at 6.0 and WidthIndex at 2; the class does not tie the two together.
	/// </summary>
	[DataContract]
	public class PenSettings
	{
		[DataMember]
		public uint ColorIndex { get; set; }

		[DataMember]
		public double Width { get; set; } = 6.0;

		[DataMember]
		public uint WidthIndex { get; set; } = 2u;

		/// <summary>
		/// A byte, so 0 to 255; the default 140 is a little over half.
		/// </summary>
		[DataMember]
		public byte Alpha { get; set; } = 140;

		/// <summary>
		/// The default sets only the low 24 bits; Alpha is kept in its own member.
		/// </summary>
		[DataMember]
		public uint CustomColor { get; set; } = 0xFFFFFFu;
	}
	[DataContract]
	public class InkBoardSettings
	{
		/// <summary>
		/// Enable starts true, while Mode and Background start at 0.
		/// </summary>
		[DataMember]
		public bool Enable { get; set; } = true;

		[DataMember]
		public uint Mode { get; set; }

		[DataMember]
		public uint Background { get; set; }

		/// <summary>
		/// Water and Highlighter each get their own PenSettings, so changing one pen never alters
		/// the other, though both start with the same values.
		/// </summary>
		[DataMember]
		public PenSettings Water { get; set; } = new PenSettings();

		[DataMember]
		public PenSettings Highlighter { get; set; } = new PenSettings();

		[DataMember]
		public int EraserSize { get; set; } = 20;
	}
	/// <summary>
	/// Has only the two-argument constructor, so every seat is created with both coordinates.
	/// </summary>
	[DataContract]
	public class CallRollSeat
	{
		[DataMember]
		public int Row { get; set; }

		[DataMember]
		public int Column { get; set; }

		public CallRollSeat(int r, int c)
		{
			Row = r;
			Column = c;
		}
	}
	[DataContract]
	public class CallRollSettings
	{
		/// <summary>
		/// The default grid is 8 rows by 6 columns, 48 seats. Room starts null, and Excludes starts
		/// as an empty list.
		/// </summary>
		[DataMember]
		public int Rows { get; set; } = 8;

		[DataMember]
		public int Columns { get; set; } = 6;

		[DataMember]
		public string Room { get; set; }

		[DataMember]
		public List<CallRollSeat> Excludes { get; set; } = new List<CallRollSeat>();
	}
	[DataContract]
	public class TimerSettings
	{
		/// <summary>
		/// ModeCurrent uses uint.MaxValue, far from ModeOnce (0) and ModeCycle (1), so it cannot
		/// collide with them.
		/// </summary>
		public const uint ModeOnce = 0u;

		public const uint ModeCycle = 1u;

		public const uint ModeCurrent = uint.MaxValue;

		private const ulong DEFAULT_DURATION = 420uL;

		private const ulong DEFAULT_REMIND = 0uL;

		/// <summary>
		/// Duration is the only member here with a non-zero default (420). Music, Remind and Start
		/// start at false or 0.
		/// </summary>
		[DataMember]
		public ulong Duration { get; set; } = DEFAULT_DURATION;

		[DataMember]
		public bool Music { get; set; }

		[DataMember]
		public uint Mode { get; set; }

		[DataMember]
		public ulong Remind { get; set; }

		[DataMember]
		public ulong Start { get; set; }

		/// <summary>
		/// With no parameterless constructor, each instance gets an explicit mode, as
		/// PresenterSettings does with ModeOnce and ModeCycle.
		/// </summary>
		public TimerSettings(uint mode)
		{
			Mode = mode;
		}
	}
	[DataContract]
	public class PresenterSettings
	{
		/// <summary>
		/// The private defaults are visible only in this class; the three internal ones can be read
		/// elsewhere in the assembly.
		/// </summary>
		private const bool DEFAULT_LOSS_PREVT = false;

		private const bool DEFAULT_TIMER = false;

		private const bool DEFAULT_CURSOR_SHOW = false;

		private const bool DEFAULT_AUTO_START = true;

		private const bool DEFAULT_MICROPHONE_PLAYBACK = true;

		private const bool DEFAULT_MICROPHONE_RECORDER = false;

		private const uint DEFAULT_MAGNIFIER_SCALE = 50u;

		internal const uint DEFAULT_MAGNIFIER_FACTOR = 200u;

		private const uint DEFAULT_SPOTLIGHT_SCALE = 50u;

		private const uint DEFAULT_SPOTLIGHT_GRAY = 75u;

		private const uint DEFAULT_LASER_SCALE = 50u;

		private const uint DEFAULT_SPOT_SPEED = 40u;

		internal const uint DEFAULT_QR_MODE = 0u;

		internal const uint DEFAULT_KEY_UPDOWN_SELECT = 0u;

		/// <summary>
		/// TimerEnable through KeyUpDown have no initializer and start at false or 0. For QrMode
		/// and KeyUpDown, 0 equals DEFAULT_QR_MODE and DEFAULT_KEY_UPDOWN_SELECT.
		/// </summary>
		[DataMember]
		public bool TimerEnable { get; set; }

		[DataMember]
		public uint TimerMode { get; set; }

		[DataMember]
		public ulong LastUpdateTime { get; set; }

		[DataMember]
		public uint LaserColor { get; set; }

		[DataMember]
		public uint LastScene { get; set; }

		[DataMember]
		public uint QrMode { get; set; }

		[DataMember]
		public uint KeyUpDown { get; set; }

		[DataMember]
		public bool LossPrevention { get; set; }

		/// <summary>
		/// Annotation and Whiteboard are separate InkBoardSettings objects with identical starting
		/// values.
		/// </summary>
		[DataMember]
		public InkBoardSettings Annotation { get; set; } = new InkBoardSettings();

		[DataMember]
		public InkBoardSettings Whiteboard { get; set; } = new InkBoardSettings();

		[DataMember]
		public CallRollSettings CallRoll { get; set; } = new CallRollSettings();

		[DataMember]
		public bool CursorShow { get; set; }

		/// <summary>
		/// Two timer presets, each built with its own mode constant so that Mode tells them apart.
		/// </summary>
		[DataMember]
		public TimerSettings TimerOnce { get; set; } = new TimerSettings(TimerSettings.ModeOnce);

		[DataMember]
		public TimerSettings TimerCycle { get; set; } = new TimerSettings(TimerSettings.ModeCycle);

		/// <summary>
		/// Brightness starts at 5. The optical laser, laser, spotlight, magnifier and QR display
		/// features all start enabled.
		/// </summary>
		[DataMember]
		public uint OpticalLaserBrightness { get; set; } = 5u;

		[DataMember]
		public bool OpticalLaserEnable { get; set; } = true;

		[DataMember]
		public bool LaserEnable { get; set; } = true;

		[DataMember]
		public uint LaserScale { get; set; } = DEFAULT_LASER_SCALE;

		/// <summary>
		/// LaserMode and MagnifierMode start at 1, unlike TimerMode and QrMode, which start at 0.
		/// </summary>
		[DataMember]
		public uint LaserMode { get; set; } = 1u;

		[DataMember]
		public bool SpotlightEnable { get; set; } = true;

		[DataMember]
		public uint SpotlightGray { get; set; } = DEFAULT_SPOTLIGHT_GRAY;

		[DataMember]
		public uint SpotlightScale { get; set; } = DEFAULT_SPOTLIGHT_SCALE;

		[DataMember]
		public bool MagnifierEnable { get; set; } = true;

		[DataMember]
		public uint MagnifierMode { get; set; } = 1u;

		[DataMember]
		public uint MagnifierScale { get; set; } = DEFAULT_MAGNIFIER_SCALE;

		/// <summary>
		/// Defaults come from the matching constants: scales of 50, gray 75, factor 200 and spot
		/// speed 40.
		/// </summary>
		[DataMember]
		public uint MagnifierFactor { get; set; } = DEFAULT_MAGNIFIER_FACTOR;

		[DataMember]
		public uint SpotSpeed { get; set; } = DEFAULT_SPOT_SPEED;

		[DataMember]
		public bool QrShowEnable { get; set; } = true;

		[DataMember]
		public bool MicrophoneRecorder { get; set; }

		[DataMember]
		public bool AutoStart { get; set; } = true;

		[DataMember]
		public bool MicrophonePlayback { get; set; } = true;

		/// <summary>
		/// Starts true for a new object; nothing in this class clears it.
		/// </summary>
		[DataMember]
		public bool FirstLaunch { get; set; } = true;

		[DataMember]
		public bool LocalSourceEnable { get; set; } = true;

		[DataMember]
		public bool QrOnlinePasswordEnabled { get; set; }

		/// <summary>
		/// No initializer, so DeviceId starts null, and so does CallRollSettings.Room.
		/// </summary>
		[DataMember]
		public string DeviceId { get; set; }

		/// <summary>
		/// A public field rather than a property, yet still a data member; it starts as an empty
		/// dictionary keyed by string.
		/// </summary>
		[DataMember]
		public Dictionary<string, bool> SerialPorts = new Dictionary<string, bool>();
	}
}

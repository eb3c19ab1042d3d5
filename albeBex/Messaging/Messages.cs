/*
 * Defines the message envelope exchanged between the client and the server side. Each envelope
 * pairs an EMessageType with an optional payload object and an integer request id. Each nested
 * MessageData class holds one payload's fields, and its static Build creates the payload and wraps
 * it in a Messages instance tagged with the matching type. Outgoing payloads become JSON text
 * through ObjectToJSON. Incoming bytes go through JSONToObject, which picks the payload class from
 * the message type passed in, because the JSON carries no type tag, and deserializes it with
 * Newtonsoft.Json. Both conversions log through VsLogger and return null instead of throwing, so
 * callers must check for null.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Text;
using Newtonsoft.Json;
using static albeBex.ClientDataTypes;

namespace albeBex.Messaging
{
	/// <summary>
	/// Plain envelope with public fields. Nothing here checks that messageSpecificData's class
	/// matches eMessageType, so going through a Build method is what keeps the tag and the payload
	/// class in step.
	/// </summary>
	public class Messages
	{
		// MESSAGE OBJECT DATA
		public class MessageData
		{
			/// <summary>
			/// Written into ClientMetrics.version by ClientMetrics.Build, which takes no version
			/// argument. Every metrics message built here therefore carries 0 in that field.
			/// </summary>
			private const int ClientMetrics_MESSAGE_VERSION = 0;

			/// <summary>
			/// MessageData holds no state of its own. It only groups the payload classes, and an
			/// instance of it is never placed in an envelope in this file.
			/// </summary>
			public MessageData()
			{}

			// Sent when the client receives a minimize request from the server
			public class ClientMinimize
			{
				/// <summary>
				/// Passes null as the payload, so ObjectToJSON yields an empty string for this
				/// message's data. JSONToObject has no case for ClientMinimize, so decoding one
				/// logs "Unknown request" and returns null.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClientMinimize, null, requestId);
				}
			}

			// Sent when the client receives a maximize request from the server
			public class ClientMaximize
			{
				/// <summary>
				/// Null payload, like ClientMinimize. JSONToObject has no ClientMaximize case
				/// either, so a decode request for this type ends in the default branch.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClientMaximize, null, requestId);
				}
			}

			// Sent when the client receives a show request from the server
			public class ClientShow
			{
				/// <summary>
				/// Null payload, and there is no ClientShow case in JSONToObject, so only the
				/// request id in the envelope carries information.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClientShow, null, requestId);
				}
			}

			public class SetDefaultAudioDriversToVrDevice
			{
				/// <summary>
				/// The device name is copied unchecked. A null name serializes as JSON null, and
				/// ToString then prints an empty value after the label.
				/// </summary>
				public string audioDeviceName;
				
				public SetDefaultAudioDriversToVrDevice(string audioDeviceName_)
				{
					audioDeviceName = audioDeviceName_;
				}

				/// <summary>
				/// Wraps a new payload holding the given name. The request id goes only into the
				/// envelope, not into the payload.
				/// </summary>
				public static Messages Build(int requestId, string audioDeviceName_)
				{
					return new Messages(EMessageType.SetDefaultAudioDriversToVrDevice, 
						new SetDefaultAudioDriversToVrDevice(audioDeviceName_), requestId);
				}

				public override string ToString()
				{
					return String.Format("SetDefaultAudioDriversToVrDevice audioDeviceName: {0}", audioDeviceName);
				}
			}

			public class RestorePreviousDefaultAudioDrivers
			{
				/// <summary>
				/// Sends a null payload, but JSONToObject still has a case for this type.
				/// Deserializing an empty JSON object, for example, yields a fieldless instance
				/// rather than null.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.RestorePreviousDefaultAudioDrivers, null, requestId);
				}
			}

			// Gets the platform capability data
			public class GetPlatformCapabilities
			{
				/// <summary>
				/// Null payload. The receiver decodes it to an empty GetPlatformCapabilities
				/// instance, which only tells it that the request arrived.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.GetPlatformCapabilities, null, requestId);
				}
			}

			public class MetricsStart
			{
				/// <summary>
				/// Copied as given, with no range check: 0 or a negative interval reaches the
				/// receiver unchanged.
				/// </summary>
				public int intervalInSeconds;
				public bool enablePerformanceMetrics;
				public bool enableMessagingMetrics;
				
				public MetricsStart(int intervalInSeconds_, bool enablePerformanceMetrics_, bool enableMessagingMetrics_)
				{
					intervalInSeconds = intervalInSeconds_;
					enablePerformanceMetrics = enablePerformanceMetrics_;
					enableMessagingMetrics = enableMessagingMetrics_;
				}

				/// <summary>
				/// The parameter interval_ lands in intervalInSeconds. The two flags are passed in
				/// the same order as the constructor declares them, performance first and then
				/// messaging.
				/// </summary>
				public static Messages Build(int requestId, int interval_, bool enablePerformanceMetrics_, bool enableMessagingMetrics_)
				{
					return new Messages(EMessageType.MetricsStart,
						new MetricsStart(interval_, enablePerformanceMetrics_, enableMessagingMetrics_), requestId);
				}
			}

			public class MetricsStop
			{
				/// <summary>
				/// No payload. Gathering is toggled purely by which of MetricsStart or MetricsStop
				/// is sent.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.MetricsStop, null, requestId);
				}
			}

			public class ApplicationEventsStart
			{
				/// <summary>
				/// Null payload. ApplicationEventsStart and ApplicationEventsStop form a pair told
				/// apart only by their EMessageType.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ApplicationEventsStart, null, requestId);
				}
			}

			public class ApplicationEventsStop
			{
				/// <summary>
				/// Null payload. JSONToObject decodes this type into a fieldless instance.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ApplicationEventsStop, null, requestId);
				}
			}

			// Stream start message - used to specify initial streaming parameters
			public class StreamStart
			{
				/// <summary>
				/// An unsigned id that every stream message uses to name its target. ToString
				/// prints it in hex, so 255 appears as 0xFF.
				/// </summary>
				public uint appGuid;
				public double scalePercentage;
				public double aspectRatio;

				public StreamStart(uint appGuid_, double scalePercentage_, double aspectRatio_)
				{
					appGuid = appGuid_;
					scalePercentage = scalePercentage_;
					aspectRatio = aspectRatio_;
				}
				/// <summary>
				/// Builds the payload from the three values in order (appGuid, scalePercentage,
				/// aspectRatio) without any range check on scale or ratio.
				/// </summary>
				public static Messages Build(int requestId, uint appGuid_, double scalePercentage_, double aspectRatio_)
				{
					return new Messages(EMessageType.StreamStart,
						new StreamStart(appGuid_, scalePercentage_, aspectRatio_), requestId);
				}

				public override string ToString()
				{
					// For appGuid 4096, scale 50 and ratio 1.5, this prints "appGuid: 0x1000,
					// scale: 50, aspectRatio: 1.5" followed by a closing parenthesis.
					return String.Format("appGuid: 0x{0:X}, scale: {1}, aspectRatio: {2})", appGuid, scalePercentage, aspectRatio);
				}
			}

			// Update the stream parameters message
			public class StreamUpdate
			{
				public uint appGuid;
				public double scalar;
				/// <summary>
				/// The initializer gives 1.0 before the constructor runs. The constructor then
				/// overwrites it with the argument and applies the zero guard below.
				/// </summary>
				public double aspectRatio = 1.0;

				public StreamUpdate(uint appGuid_, double scalar_, double aspectRatio_)
				{
					appGuid = appGuid_;
					scalar = scalar_;
					// Only an exact 0.0 is replaced. Build(1, 42, 0.8, 0.0) stores 1.0, while
					// 1.777 is kept, and negative values or NaN pass through because NaN == 0.0 is
					// false.
					aspectRatio = aspectRatio_;

					// guard against no aspect ratio being set
					if(aspectRatio == 0.0)
					{
						aspectRatio = 1.0;
					}
				}
				/// <summary>
				/// Goes through the constructor, so a zero aspect ratio given here is always stored
				/// as 1.0 before the message is wrapped.
				/// </summary>
				public static Messages Build(int requestId, uint appGuid_, double scalar_, double aspectRatio_)
				{
					return new Messages(EMessageType.StreamUpdate,
						new StreamUpdate(appGuid_, scalar_, aspectRatio_), requestId);
				}

				public override string ToString()
				{
					return String.Format("appGuid: 0x{0:X}, scale: {1}, aspectRatio: {2}", appGuid, scalar, aspectRatio);
				}
			}

			/// <summary>
			/// Carries only the target appGuid. No scale or ratio is resent with it.
			/// </summary>
			public class StreamTouch
			{
				public uint appGuid;

				public StreamTouch(uint appGuid_)
				{
					appGuid = appGuid_;
				}
				public static Messages Build(int requestId, uint appGuid_)
				{
					// Wraps a payload holding only the appGuid. ToString below prints that id in
					// hex, the same way StreamStart does.
					return new Messages(EMessageType.StreamTouch, new StreamTouch(appGuid_), requestId);
				}

				public override string ToString()
				{
					return String.Format("appGuid: 0x{0:X}", appGuid);
				}
			}

			/// <summary>
			/// Names one stream by appGuid, unlike StreamPauseAll and StreamResumeAll, whose
			/// payloads name no stream.
			/// </summary>
			public class StreamStop
			{
				public uint appGuid;

				public StreamStop(uint appGuid_)
				{
					appGuid = appGuid_;
				}

				public static Messages Build(int requestId, uint appGuid_)
				{
					return new Messages(EMessageType.StreamStop,
						new StreamStop(appGuid_), requestId);
				}

				public override string ToString()
				{
					return String.Format("appGuid: 0x{0:X}", appGuid);
				}
			}

			public class StreamPauseAll
			{
				/// <summary>
				/// The single flag sent with StreamPauseAll. Its payload has no appGuid, so it
				/// names no particular stream.
				/// </summary>
				public bool fStopRendering;

				public StreamPauseAll(bool fStopRendering_)
				{
					fStopRendering = fStopRendering_;
				}
				public static Messages Build(int requestId, bool fStopRendering_)
				{
					return new Messages(EMessageType.StreamPauseAll,
						new StreamPauseAll(fStopRendering_), requestId);
				}

				public override string ToString()
				{
					return String.Format("fStopRendering: {0}", fStopRendering);
				}
			}
			/// <summary>
			/// Counterpart of StreamPauseAll. Its only field is fRestoreApps, which is also the
			/// only field of HeadsetOn.
			/// </summary>
			public class StreamResumeAll
			{
				public bool fRestoreApps;

				public StreamResumeAll(bool fRestoreApps_)
				{
					fRestoreApps = fRestoreApps_;
				}

				public static Messages Build(int requestId, bool fRestoreApps_)
				{
					return new Messages(EMessageType.StreamResumeAll,
						new StreamResumeAll(fRestoreApps_), requestId);
				}

				public override string ToString()
				{
					return String.Format("fRestoreApps: {0}", fRestoreApps);
				}
			}

			/// <summary>
			/// The only constructor is private, so outside code can create this payload only
			/// through Build or through the deserializer.
			/// </summary>
			public class StreamDroppedFrame
			{
				public uint appGuid;

				[JsonConstructor]
				private StreamDroppedFrame(uint appGuid_)
				{
					appGuid = appGuid_;
				}
				/// <summary>
				/// Build is inside the class and can therefore reach the private constructor.
				/// </summary>
				public static Messages Build(int requestId, uint appGuid_)
				{
					return new Messages(EMessageType.StreamDroppedFrame, new StreamDroppedFrame(appGuid_), requestId);
				}

				public override string ToString()
				{
					return String.Format("appGuid: 0x{0:X}", appGuid);
				}
			}

			public class HeadsetOff
			{

				/// <summary>
				/// HeadsetOff has no fields and sends a null payload, while HeadsetOn carries
				/// fRestoreApps.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.HeadsetOff, null, requestId);
				}
			}

			public class HeadsetOn
			{
				public bool fRestoreApps;

				public HeadsetOn(bool fRestoreApps_)
				{
					fRestoreApps = fRestoreApps_;
				}
				/// <summary>
				/// Wraps the restore flag. The receiver decodes it back into a HeadsetOn instance
				/// through JSONToObject.
				/// </summary>
				public static Messages Build(int requestId, bool fRestoreApps_)
				{
					return new Messages(EMessageType.HeadsetOn, new HeadsetOn(fRestoreApps_), requestId);
				}

				public override string ToString()
				{
					return String.Format("fRestoreApps: {0}", fRestoreApps);
				}
			}

			//
			// Sent by client to request sending secure attention sequence to system
			// This allows user not using the HMD to log into the system from a remote PC.
			//
			public class SendSAS
			{
				/// <summary>
				/// No payload. The envelope's request id is the only data the receiver gets with
				/// this message.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.SendSAS, null, requestId);
				}
			}

			public class MouseEventsControl
			{
				/// <summary>
				/// True enables and false disables. The same single-flag layout is shared by
				/// MousePassthruControl, KeyboardEventsControl and KeyboardPassthruControl, which
				/// differ only in their EMessageType.
				/// </summary>
				public bool fEnable;

				public MouseEventsControl(bool fEnable_)
				{
					fEnable = fEnable_;
				}
				public static Messages Build(int requestId, bool fEnable_)
				{
					return new Messages(EMessageType.MouseEventsControl, new MouseEventsControl(fEnable_), requestId);
				}

				public override String ToString()
				{
					return String.Format("fEnable: {0}", fEnable);
				}
			}

			/// <summary>
			/// Same single fEnable field as MouseEventsControl. Only the EMessageType set in Build
			/// tells the two apart on the wire.
			/// </summary>
			public class MousePassthruControl
			{
				public bool fEnable;

				public MousePassthruControl(bool fEnable_)
				{
					fEnable = fEnable_;
				}
				public static Messages Build(int requestId, bool fEnable_)
				{
					return new Messages(EMessageType.MousePassthruControl, new MousePassthruControl(fEnable_), requestId);
				}

				public override String ToString()
				{
					return String.Format("fEnable: {0}", fEnable);
				}
			}

			public class MouseTrailsControl
			{
				public bool fEnable;
				public int numberTrails;  // 0, for effect off, >1...N trails, tails

				public MouseTrailsControl(bool fEnable_, int numberTrails_)
				{
					fEnable = fEnable_;
					numberTrails = numberTrails_;
				}

				/// <summary>
				/// Both values are copied as given. Nothing here ties fEnable to numberTrails, so
				/// fEnable true with 0 trails can be built.
				/// </summary>
				public static Messages Build(int requestId, bool fEnable_, int numberTrails_)
				{
					return new Messages(EMessageType.MouseTrailsControl, new MouseTrailsControl(fEnable_, numberTrails_),
						requestId);
				}

				public override String ToString()
				{
					return String.Format("fEnable: {0}", fEnable);
				}
			}

			public class KeyboardEventsControl
			{
				public bool fEnable;

				public KeyboardEventsControl(bool fEnable_)
				{
					fEnable = fEnable_;
				}
				public static Messages Build(int requestId, bool fEnable_)
				{
					return new Messages(EMessageType.KeyboardEventsControl, new KeyboardEventsControl(fEnable_), requestId);
				}

				public override String ToString()
				{
					return String.Format("fEnable: {0}", fEnable);
				}
			}

			/// <summary>
			/// Keyboard counterpart of MousePassthruControl, with the same one-flag payload.
			/// </summary>
			public class KeyboardPassthruControl
			{
				public bool fEnable;

				public KeyboardPassthruControl(bool fEnable_)
				{
					fEnable = fEnable_;
				}
				public static Messages Build(int requestId, bool fEnable_)
				{
					return new Messages(EMessageType.KeyboardPassthruControl, new KeyboardPassthruControl(fEnable_), requestId);
				}

				public override String ToString()
				{
					return String.Format("fEnable: {0}", fEnable);
				}
			}

			public class MouseSetPosition
			{
				public uint appGuid;
				/// <summary>
				/// Coordinates are plain ints copied without clamping, so negative or out-of-bounds
				/// positions reach the receiver unchanged.
				/// </summary>
				public int x;
				public int y;

				public MouseSetPosition(uint appGuid_, int x_, int y_)
				{
					appGuid = appGuid_;
					x = x_;
					y = y_;
				}

				public static Messages Build(int requestId, uint appGuid_, int x_, int y_)
				{
					return new Messages(EMessageType.MouseSetPosition, new MouseSetPosition(appGuid_, x_, y_), requestId);
				}
			}

			public class MouseScroll
			{
				public uint appGuid;
				public EScrollAxis direction;
				/// <summary>
				/// Passed through unchanged. Neither its sign nor its size is interpreted or
				/// limited here.
				/// </summary>
				public int amount;
				/// <summary>
				/// A raw int bitmask copied as-is. No bit is read or masked anywhere in this file.
				/// </summary>
				public int bitmaskModifierKey;

				public MouseScroll(uint appGuid_, EScrollAxis direction_, int amount_, int bitmaskModifierKey_)
				{
					appGuid = appGuid_;
					direction = direction_;
					amount = amount_;
					bitmaskModifierKey = bitmaskModifierKey_;
				}

				public static Messages Build(int requestId, uint appGuid_, EScrollAxis direction_, int amount_, int bitmaskModifierKey_)
				{
					return new Messages(EMessageType.MouseScroll,
						new MouseScroll(appGuid_, direction_, amount_, bitmaskModifierKey_), requestId);
				}
			}

			public class MousePositionScroll
			{
				public uint appGuid;
				public int x;
				public int y;
				/// <summary>
				/// MousePositionScroll is MouseScroll with x and y added, so a position and a
				/// scroll travel in one message instead of two.
				/// </summary>
				public EScrollAxis direction;
				public int amount;
				public int bitmaskModifierKey;

				public MousePositionScroll(uint appGuid_, int x_, int y_, EScrollAxis direction_, int amount_, int bitmaskModifierKey_)
				{
					appGuid = appGuid_;
					x = x_;
					y = y_;
					direction = direction_;
					amount = amount_;
					bitmaskModifierKey = bitmaskModifierKey_;
				}

				/// <summary>
				/// Unlike most Build methods, these parameters have no trailing underscore. They
				/// are still passed to the constructor in declared order.
				/// </summary>
				public static Messages Build(int requestId, uint appGuid_, int x, int y, EScrollAxis direction, int amount, int bitmaskModifierKey)
				{
					return new Messages(EMessageType.MousePositionScroll,
						new MousePositionScroll(appGuid_, x, y, direction, amount, bitmaskModifierKey), requestId);
				}
			}

			public class MouseClick
			{
				public uint appGuid;
				/// <summary>
				/// The EMouseButton and EMouseClickType enum fields serialize as numbers under
				/// Newtonsoft's default settings, so their numeric values must agree on both ends.
				/// </summary>
				public EMouseButton button;
				public EMouseClickType clickType;
				public int bitmaskModifierKey;

				public MouseClick(uint appGuid_, EMouseButton button_, EMouseClickType clickType_, int bitmaskModifierKey_)
				{
					appGuid = appGuid_;
					button = button_;
					clickType = clickType_;
					bitmaskModifierKey = bitmaskModifierKey_;
				}

				public static Messages Build(int requestId, uint appGuid_, EMouseButton button_, EMouseClickType clickType_, int bitmaskModifierKey_)
				{
					return new Messages(EMessageType.MouseClick,
						new MouseClick(appGuid_, button_, clickType_, bitmaskModifierKey_), requestId);
				}
			}

			/// <summary>
			/// Adds x and y to MouseClick's fields so a click can name its own position.
			/// </summary>
			public class MousePositionClick
			{
				public uint appGuid;
				public int x;
				public int y;
				public EMouseButton button;
				public EMouseClickType clickType;
				public int bitmaskModifierKey;

				public MousePositionClick(uint appGuid_, int x_, int y_, EMouseButton button_, EMouseClickType clickType_, int bitmaskModifierKey_)
				{
					appGuid = appGuid_;
					x = x_;
					y = y_;
					button = button_;
					clickType = clickType_;
					bitmaskModifierKey = bitmaskModifierKey_;
				}

				public static Messages Build(int requestId, uint appGuid_, int x_, int y_, EMouseButton button_, EMouseClickType clickType_, int bitmaskModifierKey_)
				{
					return new Messages(EMessageType.MousePositionClick,
						new MousePositionClick(appGuid_, x_, y_, button_, clickType_, bitmaskModifierKey_), requestId);
				}
			}

			public class TouchClick
			{
				public uint appGuid;
				public int x;
				public int y;
				/// <summary>
				/// Touch input uses its own ETouchEventType rather than the mouse click enums, and
				/// it carries no modifier bitmask.
				/// </summary>
				public ETouchEventType eventType;

				public TouchClick(uint appGuid_, int x_, int y_, ETouchEventType eventType_)
				{
					appGuid = appGuid_;
					x = x_;
					y = y_;
					eventType = eventType_;
				}

				public static Messages Build(int requestId, uint appGuid_, int x_, int y_, ETouchEventType eventType_)
				{
					return new Messages(EMessageType.TouchClick,
						new TouchClick(appGuid_, x_, y_, eventType_), requestId);
				}
			}

			public class KeyPush
			{
				public uint appGuid;
				/// <summary>
				/// An int virtual-key code copied unchecked. upDown says which direction this one
				/// message reports.
				/// </summary>
				public int virtualKeyCode;
				public EPushDirection upDown;

				public KeyPush(uint appGuid_, int virtualKeyCode_, EPushDirection upDown_)
				{
					appGuid = appGuid_;
					virtualKeyCode = virtualKeyCode_;
					upDown = upDown_;
				}

				public static Messages Build(int requestId, uint appGuid_, int virtualKeyCode_, EPushDirection upDown_)
				{
					return new Messages(EMessageType.KeyPush,
						new KeyPush(appGuid_, virtualKeyCode_, upDown_), requestId);
				}
			}

			//Starts an application from the desktop specifying an appGuid
			public class ApplicationLaunchByGuid
			{
				public uint appGuid;
				/// <summary>
				/// Copied as given. Build takes it as a plain bool with no default.
				/// </summary>
				public bool runAsAdmin;

				public ApplicationLaunchByGuid(uint appGuid_, bool runAsAdmin_)
				{
					appGuid = appGuid_;
					runAsAdmin = runAsAdmin_;
				}
				public static Messages Build(int requestId, uint appGuid_, bool runAsAdmin_)
				{
					return new Messages(EMessageType.ApplicationLaunchByGuid,
						new ApplicationLaunchByGuid(appGuid_, runAsAdmin_), requestId);

				}
			}


			public class ApplicationLaunchByFilename
			{
				public string filename;
				/// <summary>
				/// A single string handed over unparsed. Nothing here splits it into separate
				/// arguments.
				/// </summary>
				public string parameters;
				public bool runAsAdmin;

				public ApplicationLaunchByFilename(string filename_, string parameters_, bool runAsAdmin_)
				{
					filename = filename_;
					parameters = parameters_;
					runAsAdmin = runAsAdmin_;
				}

				public static Messages Build(int requestId, string filename_, string parameters_, bool runAsAdmin_)
				{
					return new Messages(EMessageType.ApplicationLaunchByFilename,
						new ApplicationLaunchByFilename(filename_, parameters_, runAsAdmin_), requestId);

				}
			}


			// Message to (request a close) stop an application
			public class ApplicationClose
			{
				public uint appGuid;
				public bool forceClose;
				/// <summary>
				/// The name gives the unit as milliseconds. The value is not range-checked and is
				/// sent whether or not forceClose is true.
				/// </summary>
				public int waitTimeBeforeForceCloseMS;

				public ApplicationClose(uint appGuid_, bool forceClose_, int waitTimeBeforeForceCloseMS_)
				{
					appGuid = appGuid_;
					forceClose = forceClose_;
					waitTimeBeforeForceCloseMS = waitTimeBeforeForceCloseMS_;
				}

				public static Messages Build(int requestId, uint appGuid_, bool forceClose_, int waitTimeBeforeForceCloseMS_)
				{
					return new Messages(EMessageType.ApplicationClose,
							new ApplicationClose(appGuid_, forceClose_, waitTimeBeforeForceCloseMS_), requestId);
				}

				public override String ToString()
				{
					// For appGuid 16, forceClose true and a wait of 500, the output starts
					// "appGuid: 0x10, forceClose: True".
					return String.Format("appGuid: 0x{0:X}, forceClose: {1}, waitTimeBeforeForceCloseMS{2}", appGuid, forceClose, waitTimeBeforeForceCloseMS);
				}
			}

			// SERVER MESSAGE REQUESTING LIST OF AUDIO DEVICES FROM CLIENT (REQUEST)
			public class GetAudioDevices
			{
				/// <summary>
				/// Null payload. The request id in the envelope is what a reply would be matched
				/// against.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.GetAudioDevices, null, requestId);
				}
			}

			// SERVER MESSAGE REQUESTING LIST OF SPECIFIC AUDIO DEVICE TO SET (REQUEST)
			public class SetAudioDevice
			{
				/// <summary>
				/// An opaque string id. It is used unchanged by SetAudioDevice, AudioGetState,
				/// AudioSetVolume, AudioSetMuteState and AudioCaptureStreamStart.
				/// </summary>
				public string deviceId;
				/// <summary>
				/// The two flags are independent, so one SetAudioDevice message can set both
				/// defaults, either one, or neither.
				/// </summary>
				public bool isDefaultDevice;
				public bool isDefaultCommunicationsDevice;

				public SetAudioDevice(string deviceId_, bool isDefaultDevice_, bool isDefaultCommunicationsDevice_)
				{
					deviceId = deviceId_;
					isDefaultDevice = isDefaultDevice_;
					isDefaultCommunicationsDevice = isDefaultCommunicationsDevice_;
				}

				public static Messages Build(int requestId, string deviceId_, bool isDefaultDevice_, bool isDefaultCommunicationsDevice_)
				{
					return new Messages(EMessageType.SetAudioDevice,
						new SetAudioDevice(deviceId_, isDefaultDevice_, isDefaultCommunicationsDevice_), requestId);
				}

				public override String ToString()
				{
					return String.Format("deviceId: {0}, isDefaultDevice: {1}, isDefaultCommunicationsDevice: {2}", deviceId, isDefaultDevice, isDefaultCommunicationsDevice);
				}
			}

			// SERVER MESSAGE REQUESTING GET AUDIO DEVICE STATE FROM HMD (REQUEST)
			public class AudioGetState
			{
				public string deviceId;

				public AudioGetState(string deviceId_)
				{
					deviceId = deviceId_;
				}

				public static Messages Build(int requestId, string deviceId_)
				{
					return new Messages(EMessageType.AudioGetState,
						new AudioGetState(deviceId_), requestId);
				}

				public override String ToString()
				{
					return String.Format("deviceId: {0}", deviceId);
				}
			}

			// SERVER MESSAGE REQUESTING AUDIO DEVICE SET VOLUME (REQUEST)
			public class AudioSetVolume
			{
				public string deviceId;
				/// <summary>
				/// Being unsigned, it cannot be negative. No upper bound is checked here.
				/// </summary>
				public uint volume;

				public AudioSetVolume(string deviceId_, uint volume_)
				{
					deviceId = deviceId_;
					volume = volume_;
				}
				public static Messages Build(int requestId, string deviceId_, uint volume_)
				{
					return new Messages(EMessageType.AudioSetVolume,
						new AudioSetVolume(deviceId_, volume_), requestId);
				}

				public override String ToString()
				{
					return String.Format("deviceId: {0}, volume: {1}", deviceId, volume);
				}
			}

			// SERVER MESSAGE REQUESTING AUDIO DEVICE SET MUTE STATE (REQUEST)
			public class AudioSetMuteState
			{
				public string deviceId;
				/// <summary>
				/// The new state itself, not a toggle: true and false each name the target mute
				/// state directly.
				/// </summary>
				public bool newMuteState;

				public AudioSetMuteState(string deviceId_, bool newMuteState_)
				{
					deviceId = deviceId_;
					newMuteState = newMuteState_;
				}

				public static Messages Build(int requestId, string deviceId_, bool newMuteState_)
				{
					return new Messages(EMessageType.AudioSetMuteState,
						new AudioSetMuteState(deviceId_, newMuteState_), requestId);
				}

				public override String ToString()
				{
					return String.Format("deviceId: {0}, newMuteState: {1}", deviceId, newMuteState);
				}
			}

			// SERVER MESSAGE REQUESTING AUDIO CAPTURE STREAM START (REQUEST)
			public class AudioCaptureStreamStart
			{
				public string deviceId;
				/// <summary>
				/// An enum field, so it serializes as its numeric value under default settings.
				/// </summary>
				public EAudioEncoding audioEncoding;

				public AudioCaptureStreamStart(string deviceId_, EAudioEncoding audioEncoding_)
				{
					deviceId = deviceId_;
					audioEncoding = audioEncoding_;
				}

				public static Messages Build(int requestId, string deviceId_, EAudioEncoding audioEncoding_)
				{
					return new Messages(EMessageType.AudioCaptureStreamStart,
						new AudioCaptureStreamStart(deviceId_, audioEncoding_), requestId);
				}

				public override String ToString()
				{
					return String.Format("deviceId: {0}", deviceId);
				}
			}

			// SERVER MESSAGE REQUESTING AUDIO CAPTURE STREAM STOP (REQUEST)
			public class AudioCaptureStreamStop
			{
				/// <summary>
				/// Null payload. It names no device, unlike AudioCaptureStreamStart, which carries
				/// a deviceId.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.AudioCaptureStreamStop, null, requestId);
				}
			}


			//
			// PERFORMANCE METRICS
			//

			public class ClientMetrics
			{
				/// <summary>
				/// On the Build path this is always ClientMetrics_MESSAGE_VERSION. Any other value
				/// can only arrive through deserialization.
				/// </summary>
				public int version;
				/// <summary>
				/// A long copied from the caller. Its unit is not stated anywhere in this file.
				/// </summary>
				public long duration;
				public MetricsMessages messageMetrics;
				public MetricsVideo videoMetrics;
				public MetricsAudio audioMetrics;

				/// <summary>
				/// The private constructor is marked so Newtonsoft.Json can use it when
				/// JSONToObject decodes a ClientMetrics message. Outside code otherwise has only
				/// Build.
				/// </summary>
				[JsonConstructor]
				private ClientMetrics(int version_, long duration_, MetricsMessages messageMetrics_,
					MetricsVideo videoMetrics_, MetricsAudio audioMetrics_)
				{
					this.version = version_;
					this.duration = duration_;
					this.messageMetrics = messageMetrics_;
					this.videoMetrics = videoMetrics_;
					this.audioMetrics = audioMetrics_;
				}

				/// <summary>
				/// The caller supplies duration and the three metric objects, any of which may be
				/// null. The version is never taken from the caller.
				/// </summary>
				public static Messages Build(int requestId, long duration_, MetricsMessages messageMetrics_,
					MetricsVideo videoMetrics_, MetricsAudio audioMetrics_)
				{
					return new Messages(EMessageType.ClientMetrics,
						new ClientMetrics(ClientMetrics_MESSAGE_VERSION, duration_, messageMetrics_, videoMetrics_, audioMetrics_),
						requestId);
				}
			}

			// Sent from the client to log a message in the main application log
			public class ClientLog
			{
				/// <summary>
				/// Fields only, with no constructor or Build. Instances get the default constructor
				/// and are filled by assigning the fields.
				/// </summary>
				public string message;
				public string tag;
			}

			//
			// CLIENTS CAPABILITIES
			//

			// Sent when the client wims to query the capabilities of the client, request
			// from the platform
			public class ClientCapabilities
			{
				/// <summary>
				/// Written fully qualified because this nested class has the same name as the data
				/// type. Inside MessageData, the bare name ClientCapabilities would refer to this
				/// wrapper rather than to ClientDataTypes.ClientCapabilities.
				/// </summary>
				public ClientDataTypes.ClientCapabilities clientCaps;

				public ClientCapabilities(ClientDataTypes.ClientCapabilities clientCaps_)
				{
					clientCaps = clientCaps_;
				}
				public static Messages Build(int requestId, ClientDataTypes.ClientCapabilities clientCaps_)
				{
					return new Messages(
						EMessageType.ClientCapabilities, new ClientCapabilities(clientCaps_), requestId);
				}
			}

			//
			// CLIENTS STATIC SETTINGS
			//

			// Sent when the client wants to query its settings that do not change for
			// the life of the client process.
			public class ClientStaticSettings
			{
				/// <summary>
				/// Qualified for the same reason as ClientCapabilities: the bare name here means
				/// this wrapper class.
				/// </summary>
				public ClientDataTypes.ClientStaticSettings clientStaticSettings;
					
				public ClientStaticSettings(ClientDataTypes.ClientStaticSettings clientStaticSettings_)
				{
					clientStaticSettings = clientStaticSettings_;
				}

				public static Messages Build(int requestId, ClientDataTypes.ClientStaticSettings clientStaticSettings_)
				{
					return new Messages(
						EMessageType.ClientStaticSettings, new ClientStaticSettings(clientStaticSettings_), requestId);
				}
			}

			//
			// CLIENTS DYNAMIC SETTINGS
			//

			public class ClientDynamicSettings
			{
				/// <summary>
				/// Qualified like the other settings wrappers. Note that ClientDynamicSettings
				/// appears late in EMessageType, after ManagerStartApplicationAPI.
				/// </summary>
				public ClientDataTypes.ClientDynamicSettings clientDynamicSettings;

				public ClientDynamicSettings(ClientDataTypes.ClientDynamicSettings clientDynamicSettings_)
				{
					clientDynamicSettings = clientDynamicSettings_;
				}

				public static Messages Build(int requestId, ClientDataTypes.ClientDynamicSettings clientDynamicSettings_)
				{
					return new Messages(
						EMessageType.ClientDynamicSettings, new ClientDynamicSettings(clientDynamicSettings_), requestId);
				}
			}

			//
			// AUTHENTICATE
			//

			// Sent from the server to authenticate the client
			public class Authenticate
			{
				public string username;
				/// <summary>
				/// Stored and serialized as plain text by ObjectToJSON. Only JSONToObject's catch
				/// path masks Authenticate bodies before logging.
				/// </summary>
				public string password;

				public Authenticate(string username_, string password_)
				{
					username = username_;
					password = password_;
				}

				public static Messages Build(int requestId, string username_, string password_)
				{
					return new Messages(
						EMessageType.Authenticate, new Authenticate(username_, password_), requestId);
				}
			}

			public class OpenLocal
			{
				/// <summary>
				/// Takes no request id and always stamps 0 into the envelope.
				/// </summary>
				public static Messages Build()
				{
					return new Messages(EMessageType.OpenLocal, null, 0);
				}

				/// <summary>
				/// A constant string, since the class has no fields to show.
				/// </summary>
				public override string ToString()
				{
					return "OpenLocal NoData";
				}
			}

			public class Close
			{
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.Close, null, requestId);
				}
			}

			public class DebugCommand
			{
				/// <summary>
				/// An integer selector followed by two slots of each primitive kind. This file
				/// gives none of the slots a meaning.
				/// </summary>
				public int type;
				public bool bool0;
				public bool bool1;
				public int int0;
				public int int1;
				public float float0;
				public float float1;
				public string string0;
				public string string1;
				public int requestId;

				/// <summary>
				/// Sets every field except requestId, which stays at its default on the Build path;
				/// the envelope carries its own request id.
				/// </summary>
				public DebugCommand(int type_, bool bool0_, bool bool1_, int int0_, int int1_, float float0_, float float1_, string string0_, string string1_)
				{
					type = type_;
					bool0 = bool0_;
					bool1 = bool1_;
					int0 = int0_;
					int1 = int1_;
					float0 = float0_;
					float1 = float1_;
					string0 = string0_;
					string1 = string1_;
				}

				public static Messages Build(int requestId, int type, bool bool0, bool bool1, int int0, int int1, float float0, float float1, string string0, string string1)
				{
					return new Messages(EMessageType.DebugCommand, new DebugCommand(type, bool0, bool1, int0, int1, float0, float1, string0, string1), requestId);
				}
			}

			//
			// OPEN REMOTE USER
			//

			public class OpenRemote
			{
				/// <summary>
				/// A string copied unparsed. JSONToObject has no OpenRemote case, so decoding one
				/// returns null after logging "Unknown request".
				/// </summary>
				public string szRemoteIpAddress;

				public OpenRemote(string szRemoteIpAddress_)
				{
					szRemoteIpAddress = szRemoteIpAddress_;
				}

				public static Messages Build(int requestId, string szRemoteIpAddress_)
				{
					return new Messages(EMessageType.OpenRemote, new OpenRemote(szRemoteIpAddress_), requestId);
				}
			}


			//
			// CLIENT EVENT
			//

			// Sent from the client to tell the server about events
			public class ClientEvent
			{
				public ClientDataTypes.ENotificationType notificationType;
				public ClientDataTypes.EErrorCode errorCode;
				/// <summary>
				/// Holds JSON nested as a string. When the envelope is serialized, it is escaped
				/// again, so a payload {"a":1} appears in the outer JSON as "{\"a\":1}". A receiver
				/// therefore has to deserialize twice to get the object back.
				/// </summary>
				public string objectDataAsJson;
				public int callerCallbackId;
				/// <summary>
				/// Duplicates the envelope's request id. Build writes the same value into both
				/// places.
				/// </summary>
				public int requestId;

				public ClientEvent(ClientDataTypes.ENotificationType notificationType_, ClientDataTypes.EErrorCode errorCode_, string objectDataAsJson_,
					int callerCallbackId_, int requestId_)
				{
					notificationType = notificationType_;
					errorCode = errorCode_;
					objectDataAsJson = objectDataAsJson_;
					callerCallbackId = callerCallbackId_;
					requestId = requestId_;
				}

				/// <summary>
				/// objectData_ and callerCallbackId_ are optional. Omitting them leaves
				/// objectDataAsJson null and the callback id at 0.
				/// </summary>
				public static Messages Build(int requestId,
					ClientDataTypes.ENotificationType notificationType_, ClientDataTypes.EErrorCode errorCode_, object objectData_ = null,
					int callerCallbackId_ = 0)
				{
					string serialObjectData = null;
					// A null object is kept as a null string rather than being serialized to the
					// text "null".
					if (objectData_ != null)
					{
						// This call is not wrapped in a try, so a serialization exception
						// propagates out of Build, unlike ObjectToJSON, which catches and logs.
						serialObjectData = JsonConvert.SerializeObject(objectData_);
					}
					return new Messages(EMessageType.ClientEvent,
						new ClientEvent(notificationType_, errorCode_, serialObjectData, callerCallbackId_, requestId), requestId);
				}
			}

			//
			// CLIENT POLLING STOP
			//

			// Sent from the client to POLLING_STOP vsclient network polling
			// This message exists so that the client can be stopped better, this is a network messging
			// client.  During initialization and shutdown it is useful to be abel to stop the it
			public class ClientPollingStopped
			{
				/// <summary>
				/// Null payload. JSONToObject has no case for this type, so decoding ends in the
				/// default branch.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClientPollingStopped, null, requestId);
				}
			}

			//
			// CLIENT POLLING RESUMED
			//

			// Sent from the client to vsclient network polling
			public class ClientPollingResumed
			{
				/// <summary>
				/// Null payload, the counterpart of ClientPollingStopped. It also has no decode
				/// case.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClientPollingResumed, null, requestId);
				}
			}


			//
			// NETWORK RECEIVED FRAME INFO
			//

			// Sent from the server to inform the client of the server's current receiving frame's info.
			public class NetworkReceivedFrameInfo
			{
				public uint frameId;
				/// <summary>
				/// Paired with frameId. ToString prints the two values joined by a colon.
				/// </summary>
				public uint dirtyBlockId;

				public NetworkReceivedFrameInfo(uint frameId_, uint dirtyBlockId_)
				{
					frameId = frameId_;
					dirtyBlockId = dirtyBlockId_;
				}

				public static Messages Build(int requestId, uint frameId_, uint dirtyBlockId_)
				{
					return new Messages(EMessageType.NetworkReceivedFrameInfo, new NetworkReceivedFrameInfo(frameId_, dirtyBlockId_), requestId);
				}

				public override string ToString()
				{
					// For frameId 120 and dirtyBlockId 7, this prints "last frame/block Id:
					// 120:7".
					return String.Format("last frame/block Id: {0}:{1}", frameId, dirtyBlockId);
				}
			}

			//
			// CLIPBOARD GET TEXT
			//

			public class ClipboardGetText
			{
				/// <summary>
				/// Null payload. JSONToObject has no ClipboardGetText case, while ClipboardSetText
				/// has one.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.ClipboardGetText, null, requestId);
				}
			}

			public class ClipboardSetText
			{
				/// <summary>
				/// Copied as given. Null or empty text is not rejected here.
				/// </summary>
				public string text;

				public ClipboardSetText(string text_)
				{
					text = text_;
				}

				public static Messages Build(int requestId, string text_)
				{
					return new Messages(EMessageType.ClipboardSetText,
						new ClipboardSetText(text_), requestId);
				}
			}

			//
			// VIRTUAL MICROPHONE START
			//

			public class VirtualMicrophoneStart
			{
				/// <summary>
				/// Four format values copied without checking that they agree with one another, for
				/// example isFloat against bitsPerSample.
				/// </summary>
				public bool isFloat;
				public int numberChannels;
				public int bitsPerSample;
				public int samplesPerSecond;

				public VirtualMicrophoneStart(bool isFloat_, int numberChannels_, int bitsPerSample_, int samplesPerSecond_)
				{
					isFloat = isFloat_;
					numberChannels = numberChannels_;
					bitsPerSample = bitsPerSample_;
					samplesPerSecond = samplesPerSecond_;
				}

				public static Messages Build(int requestId, bool isFloat_, int numberChannels_, int bitsPerSample_, int samplesPerSecond_)
				{
					return new Messages(EMessageType.VirtualMicrophoneStart,
						new VirtualMicrophoneStart(isFloat_, numberChannels_, bitsPerSample_, samplesPerSecond_), requestId);
				}

				public override String ToString()
				{
					// For float stereo at 32 bits and 48000 Hz, this prints "isFloat: True,
					// channelCount: 2, bitsPerSample: 32, samplesPerSecond: 48000".
					return String.Format("isFloat: {0}, channelCount: {1}, bitsPerSample: {2}, samplesPerSecond: {3}",
						isFloat, numberChannels, bitsPerSample, samplesPerSecond);
				}
			}

			//
			// VIRTUAL MICROPHONE STOP
			//



			public class VirtualMicrophoneStop
			{
				/// <summary>
				/// Unlike most no-data messages, this passes a new empty instance rather than null.
				/// ObjectToJSON then yields "{}" instead of an empty string.
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.VirtualMicrophoneStop,
						new VirtualMicrophoneStop(), requestId);
				}
			}

			//
			// VIRTUAL WEBCAM START
			//

			public class VirtualWebcamStart
			{
				public int width;
				public int height;
				public int targetFPS;
				/// <summary>
				/// Copied as given, together with width, height and targetFPS, none of which is
				/// checked for zero or negative values.
				/// </summary>
				public bool flipVertically;

				public VirtualWebcamStart(int width_, int height_, int targetFPS_, bool flipVertically_)
				{
					width = width_;
					height = height_;
					targetFPS = targetFPS_;
					flipVertically = flipVertically_;
				}

				public static Messages Build(int requestId, int width_, int height_, int targetFPS_, bool flipVertically_)
				{
					return new Messages(EMessageType.VirtualWebcamStart,
						new VirtualWebcamStart(width_, height_, targetFPS_, flipVertically_), requestId);
				}

				public override String ToString()
				{
					return String.Format("width: {0}, height: {1}, targetFPS: {2}, flipVertically: {3}",
						width, height, targetFPS, flipVertically);
				}
			}

			//
			// VIRTUAL WEBCAM STOP
			//

			public class VirtualWebcamStop
			{
				/// <summary>
				/// Also passes an empty instance, so its serialized payload is "{}" rather than "".
				/// </summary>
				public static Messages Build(int requestId)
				{
					return new Messages(EMessageType.VirtualWebcamStop,
						new VirtualWebcamStop(), requestId);
				}
			}

			//
			// FILESYSTEM
			//
			public class FileExists
			{
				/// <summary>
				/// A path string, copied unchanged. The same single-field layout is used by
				/// FileDelete, FileInformation, FileSize and the three FileReadAll payloads.
				/// </summary>
				public string filename;

				public FileExists(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileExists,
						new FileExists(filename_), requestId);
				}
			}

			public class FileCopy
			{
				public string sourceFilename;
				public string destFilename;
				/// <summary>
				/// Copied as given. It travels in the same payload as the source and destination
				/// paths.
				/// </summary>
				public bool overwrite;

				public FileCopy(string sourceFilename_, string destFilename_, bool overwrite_)
				{
					sourceFilename = sourceFilename_;
					destFilename = destFilename_;
					overwrite = overwrite_;
				}

				public static Messages Build(int requestId, string sourceFilename_, string destFilename_, bool overwrite_)
				{
					return new Messages(EMessageType.FileCopy,
						new FileCopy(sourceFilename_, destFilename_, overwrite_), requestId);
				}
			}

			public class FileDelete
			{
				public string filename;

				public FileDelete(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileDelete,
						new FileDelete(filename_), requestId);
				}
			}

			public class FileMove
			{
				/// <summary>
				/// The payload holds only the two paths. Unlike FileCopy, it has no overwrite flag.
				/// </summary>
				public string oldFilename;
				public string newFilename;

				public FileMove(string oldFilename_, string newFilename_)
				{
					oldFilename = oldFilename_;
					newFilename = newFilename_;
				}

				public static Messages Build(int requestId, string oldFilename_, string newFilename_)
				{
					return new Messages(EMessageType.FileMove,
						new FileMove(oldFilename_, newFilename_), requestId);
				}
			}

			public class FileInformation
			{
				public string filename;

				public FileInformation(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileInformation,
						new FileInformation(filename_), requestId);
				}
			}

			public class FileThumbnail
			{
				/// <summary>
				/// The requested thumbnail size is copied without a range check.
				/// </summary>
				public string filename;
				public int width;
				public int height;

				public FileThumbnail(string filename_, int width_, int height_)
				{
					filename = filename_;
					width = width_;
					height = height_;
				}

				public static Messages Build(int requestId, string filename_, int width_, int height_)
				{
					return new Messages(EMessageType.FileThumbnail,
						new FileThumbnail(filename_, width_, height_), requestId);
				}
			}

			public class FileSize
			{
				public string filename;

				public FileSize(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileSize,
						new FileSize(filename_), requestId);
				}
			}

			public class FileReadAllBytes
			{
				public string filename;

				public FileReadAllBytes(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileReadAllBytes,
						new FileReadAllBytes(filename_), requestId);
				}
			}

			public class FileReadAllLines
			{
				public string filename;

				public FileReadAllLines(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileReadAllLines,
						new FileReadAllLines(filename_), requestId);
				}
			}

			public class FileReadAllText
			{
				public string filename;

				public FileReadAllText(string filename_)
				{
					filename = filename_;
				}

				public static Messages Build(int requestId, string filename_)
				{
					return new Messages(EMessageType.FileReadAllText,
						new FileReadAllText(filename_), requestId);
				}
			}

			public class FileWriteAllBytes
			{
				public string filename;
				/// <summary>
				/// Newtonsoft.Json writes a byte array as a base64 string, so the JSON is about a
				/// third larger than the raw data. A null array stays JSON null.
				/// </summary>
				public byte[] array;

				public FileWriteAllBytes(string filename_, byte[] array_)
				{
					filename = filename_;
					array = array_;
				}

				public static Messages Build(int requestId, string filename_, byte[] array_)
				{
					return new Messages(EMessageType.FileWriteAllBytes,
						new FileWriteAllBytes(filename_, array_), requestId);
				}
			}

			public class FileOpen
			{
				public string filename;
				/// <summary>
				/// FileMode, FileAccess and FileShare are System.IO enums. They serialize as their
				/// numeric values under default settings.
				/// </summary>
				public FileMode mode;
				public FileAccess access;
				public FileShare share;

				public FileOpen(string filename_, FileMode mode_, FileAccess access_, FileShare share_)
				{
					filename = filename_;
					mode = mode_;
					access = access_;
					share = share_;
				}

				public static Messages Build(int requestId, string filename_, FileMode mode_, FileAccess access_, FileShare share_)
				{
					return new Messages(EMessageType.FileOpen,
						new FileOpen(filename_, mode_, access_, share_), requestId);
				}
			}

			public class FileSeek
			{
				/// <summary>
				/// These payloads name a stream by integer id, not by path. The id is stored
				/// unchanged.
				/// </summary>
				public int filestreamId;
				public long offset;
				/// <summary>
				/// A System.IO SeekOrigin value. It pairs with offset the way Stream.Seek uses
				/// them.
				/// </summary>
				public SeekOrigin origin;

				public FileSeek(int filestreamId_, long offset_, SeekOrigin origin_)
				{
					filestreamId = filestreamId_;
					offset = offset_;
					origin = origin_;
				}

				public static Messages Build(int requestId, int filestreamId_, long offset_, SeekOrigin origin_)
				{
					return new Messages(EMessageType.FileSeek,
						new FileSeek(filestreamId_, offset_, origin_), requestId);
				}
			}

			public class FileRead
			{
				public int filestreamId;
				/// <summary>
				/// The whole array is serialized as base64, not just the count bytes starting at
				/// offset. A 4096-byte buffer with count 10 still puts all 4096 bytes on the wire.
				/// </summary>
				public byte[] array;
				public int offset;
				public int count;

				public FileRead(int filestreamId_, byte[] array_, int offset_, int count_)
				{
					filestreamId = filestreamId_;
					array = array_;
					offset = offset_;
					count = count_;
				}

				public static Messages Build(int requestId, int filestreamId_, byte[] array_, int offset_, int count_)
				{
					return new Messages(EMessageType.FileRead,
						new FileRead(filestreamId_, array_, offset_, count_), requestId);
				}
			}

			public class FileWrite
			{
				public int filestreamId;
				/// <summary>
				/// As with FileRead, the entire array travels as base64 no matter what offset and
				/// count say.
				/// </summary>
				public byte[] array;
				public int offset;
				public int count;

				public FileWrite(int filestreamId_, byte[] array_, int offset_, int count_)
				{
					filestreamId = filestreamId_;
					array = array_;
					offset = offset_;
					count = count_;
				}

				public static Messages Build(int requestId, int filestreamId_, byte[] array_, int offset_, int count_)
				{
					return new Messages(EMessageType.FileWrite,
						new FileWrite(filestreamId_, array_, offset_, count_), requestId);
				}
			}

			public class FileClose
			{
				public int filestreamId;

				public FileClose(int filestreamId_)
				{
					filestreamId = filestreamId_;
				}

				public static Messages Build(int requestId, int filestreamId_)
				{
					return new Messages(EMessageType.FileClose,
						new FileClose(filestreamId_), requestId);
				}
			}

			public class DirectoryGetDrives
			{
				public static Messages Build(int requestId)
				{
					// Passes an empty instance rather than null, so its serialized payload is
					// "{}".
					return new Messages(EMessageType.DirectoryGetDrives,
						new DirectoryGetDrives(), requestId);
				}
			}

			public class DirectoryExists
			{
				public string path;

				public DirectoryExists(string path_)
				{
					path = path_;
				}

				public static Messages Build(int requestId, string path)
				{
					return new Messages(EMessageType.DirectoryExists,
						new DirectoryExists(path), requestId);
				}
			}

			public class DirectoryGetFileSystemEntries
			{
				public string path;
				public string searchPattern;
				/// <summary>
				/// The three flags are copied independently, with no check between fDirectoriesOnly
				/// and fFilesOnly.
				/// </summary>
				public bool fDirectoriesOnly;
				public bool fFilesOnly;
				public bool fSearchSubdirectories;

				public DirectoryGetFileSystemEntries(string path_, string searchPattern_, bool fDirectoriesOnly_, bool fFilesOnly_, bool fSearchSubdirectories_)
				{
					path = path_;
					searchPattern = searchPattern_;
					fDirectoriesOnly = fDirectoriesOnly_;
					fFilesOnly = fFilesOnly_;
					fSearchSubdirectories = fSearchSubdirectories_;
				}

				public static Messages Build(int requestId, string path, string searchPattern, bool fDirectoriesOnly, bool fFilesOnly, bool fSearchSubdirectories)
				{
					return new Messages(EMessageType.DirectoryGetFileSystemEntries,
						new DirectoryGetFileSystemEntries(path, searchPattern, fDirectoriesOnly, fFilesOnly, fSearchSubdirectories), requestId);
				}
			}

			public class DirectoryCreate
			{
				public string path;

				public DirectoryCreate(string path_)
				{
					path = path_;
				}

				public static Messages Build(int requestId, string path)
				{
					return new Messages(EMessageType.DirectoryCreate,
						new DirectoryCreate(path), requestId);
				}
			}

			public class DirectoryDelete
			{
				public string path;

				public DirectoryDelete(string path_)
				{
					path = path_;
				}

				public static Messages Build(int requestId, string path)
				{
					return new Messages(EMessageType.DirectoryDelete,
						new DirectoryDelete(path), requestId);
				}
			}

			public class DirectoryGetSpecialFolderPath
			{
				/// <summary>
				/// An Environment.SpecialFolder value, serialized as its numeric value under
				/// default settings.
				/// </summary>
				public Environment.SpecialFolder folder;

				public DirectoryGetSpecialFolderPath(Environment.SpecialFolder folder_)
				{
					folder = folder_;
				}

				public static Messages Build(int requestId, Environment.SpecialFolder folder)
				{
					return new Messages(EMessageType.DirectoryGetSpecialFolderPath,
						new DirectoryGetSpecialFolderPath(folder), requestId);
				}
			}

			public class StopServer
			{
				public static Messages Build(int requestId)
				{
					// The class name differs from the tag: it sends ManagerStopServer.
					// JSONToObject has no case for it, so decoding returns null.
					return new Messages(EMessageType.ManagerStopServer, null, requestId);
				}
			}

			public class UpdateConfiguration
			{
				public static Messages Build(int requestId)
				{
					// Sends ManagerUpdateConfiguration with a null payload.
					return new Messages(EMessageType.ManagerUpdateConfiguration, null, requestId);
				}
			}

			public class UserSignOut
			{
				public static Messages Build(int requestId)
				{
					// Sends ManagerUserSignOut with a null payload.
					return new Messages(EMessageType.ManagerUserSignOut, null, requestId);
				}
			}

			public class GetDebugInformation
			{
				public static Messages Build(int requestId)
				{
					// Sends ManagerGetDebugInformation with a null payload.
					return new Messages(EMessageType.ManagerGetDebugInformation, null, requestId);
				}
			}
		}


		// MESSAGING FOR ALBEBEX TO CLIENT REQUEST ID ENUM
		public enum EMessageType
		{
			// VSMANAGER APPLICATION MESSAGES
			OpenLocal = 0,                                  // open manually to the localuser's desktop
			/// <summary>
			/// Only OpenLocal has an explicit value, so every later member is numbered by its
			/// position: OpenRemote is 1, Close is 2 and ClientMinimize is 3. Inserting or
			/// reordering members shifts all the values after that point.
			/// </summary>
			OpenRemote,                                     // start the client
			Close,                                          // end client session

			ClientMinimize,                                 // Minimize any client windows (help screens)
			ClientMaximize,                                 // Restore any the client windows to visible (help screens)
			ClientShow,										// Make the client window visible (normally called after ClientHide)

			SetDefaultAudioDriversToVrDevice,				// Sets the default audio drivers to the a VR device
			RestorePreviousDefaultAudioDrivers,				// Restores the default audio driver state

			GetPlatformCapabilities,                        // request capabilities info

			MetricsStart,                                   // Enable the performance metrics gathering, begin with all counters cleared
			MetricsStop,                                    // Stop the performance metrics gathering, streaming will continue at the default rate

			ApplicationEventsStart,                         // Enable application notification - events
			ApplicationEventsStop,                          // Disable application notification - events

			ApplicationLaunchByGuid,
			ApplicationLaunchByFilename,
			ApplicationClose,

			StreamStart,
			StreamUpdate,
			StreamTouch,
			StreamStop,
			StreamPauseAll,
			StreamResumeAll,
			/// <summary>
			/// These two keep their slots so later values stay put. HeadsetOff is 24, and removing
			/// both entries would move it to 22.
			/// </summary>
			StreamIsolationModeStart_NO_LONGER_USED,
			StreamIsolationModeStop_NO_LONGER_USED,

			HeadsetOff,                                     // SPECIAL case- turns off the remote user's headset
			HeadsetOn,                                      // SPECIAL case- Restores desktop to normal state after launching an application

			MouseSetPosition,

			MouseEventsControl,
			MousePassthruControl,

			KeyboardEventsControl,
			KeyboardPassthruControl,

			MouseScroll,                                    // CLIENTS USING ALBEBEX - API
			MousePositionScroll,                            // CLIENTS USING ALBEBEX - API
			MouseClick,                                     // CLIENTS USING ALBEBEX - API
			MousePositionClick,                             // CLIENTS USING ALBEBEX - API
			KeyPush,                                        // CLIENTS USING ALBEBEX - API

			/// <summary>
			/// These four also hold positions, for the same reason as the stream isolation entries
			/// above.
			/// </summary>
			DemoModeOnFullDisplay_NO_LONGER_USED,			// CLIENTS USING ALBEBEX - API
			AlbeBexSlotDedicate_NO_LONGER_USED,                      // CLIENTS USING ALBEBEX - API
			AlbeBexSlotFree_NO_LONGER_USED,							// CLIENTS USING ALBEBEX - API
			AlbeBexSetFocus_NO_LONGER_USED,							// CLIENTS USING ALBEBEX - API

			// AUDIO
			GetAudioDevices,                                // Get list of audio devices connected to the system
			SetAudioDevice,                                 // SERVER MESSAGE REQUESTING LIST OF SPECIFIC AUDIO DEVICE TO SET 
			
			// FILESYSTEM
			FileExists,
			FileCopy,
			FileDelete,
			FileMove,
			FileInformation,
			FileThumbnail,
			FileSize,
			FileReadAllBytes,
			FileReadAllLines,
			FileReadAllText,
			FileOpen,
			FileSeek,
			FileRead,
			FileWrite,
			FileClose,
			DirectoryGetDrives,
			DirectoryExists,
			DirectoryGetFileSystemEntries,
			DirectoryCreate,
			DirectoryDelete,
			DirectoryGetSpecialFolderPath,

			// SECURITY
			Authenticate,

			/// <summary>
			/// Sits between Authenticate and the audio capture messages. Its number comes from this
			/// position, not from its topic.
			/// </summary>
			NetworkReceivedFrameInfo,						// Client's current received frame's info

			AudioCaptureStreamStart,                        // SERVER MESSAGE REQUESTING AUDIO CAPTURE STREAM START
			AudioCaptureStreamStop,
			AudioGetState,                                  // SERVER MESSAGE REQUESTING GET AUDIO DEVICE STATE FROM HMD
			AudioSetVolume,                                 // SERVER MESSAGE REQUESTING AUDIO DEVICE SET VOLUME
			AudioSetMuteState,                              // SERVER MESSAGE REQUESTING AUDIO DEVICE SET MUTE STATE

			// CLIENT MESSAGES
			ClientMetrics,                                  // CLIENT TO VS SENDING PERFORMANCE METRICS
			ClientLog,                                      // CLIENT TO SERVER LOG MESSAGE
			ClientCapabilities,                             // Messages::MessageData::ClientCapabilities
			ClientStaticSettings,                           // Messages::MessageData::ClientStaticSettings
			ClientEvent,                                    // CLIENT TO SERVER NOTIFY AND EVENT COMMUNICATIONS

			StreamDroppedFrame,

			ClipboardGetText,
			ClipboardSetText,

			ClientPollingStopped,                           // client received a polling stop from the network subsystem
			ClientPollingResumed,

			// MANAGER MESSAGES
			ManagerStopServer,                              // MANAGER MESSAGE - STOP SERVER
			ManagerUpdateConfiguration,                     // MANAGER MESSAGE - UPDATE SETTING ON SERVER
			ManagerGetInformation,                          // MANAGER MESSAGE - GET STATE INFO FROM SERVER
			ManagerGetMetrics,                              // MANAGER MESSAGE - GET METRICS FROM SERVER
			ManagerGetDebugInformation,

			/// <summary>
			/// Follows ManagerGetDebugInformation because position alone sets its value. Moving it
			/// next to the other mouse members would renumber everything in between.
			/// </summary>
			MouseTrailsControl,

			ManagerUserSignOut,
			ManagerStoreApplication,
			ManagerStartApplicationAPI,
			/// <summary>
			/// Placed after the manager members and not next to ClientStaticSettings, so its value
			/// comes from this position in the list.
			/// </summary>
			ClientDynamicSettings,

			ManagerDisconnectUser,

			VirtualMicrophoneStart,
			VirtualMicrophoneStop,
			VirtualWebcamStart,
			VirtualWebcamStop,
			DebugCommand,

			SendSAS,

			TouchClick,

			FileWriteAllBytes,

			// Named by the data channel's logging filter; not sent by this code base.
			SendActionRequest,
			StreamAgreementResponse,
			StreamAssetDownloadProgressOverall,
			StreamAssetDownloadProgressSegment,
			FoundActionableObject,

			// Named by the data channel's unreliable-send set; not sent by this code base.
			C2RPlayerinputdataRequest,
			C2RVideoserverdataRequest,
			C2RAudioserverdataRequest,
			C2RClientphasedataRequest,
			C2RSensordataRequest,

			// Named by the remote server's logging filter; not sent by this code base.
			RemoteRenderNetworkImageData,
			RemoteRenderNetworkAudioDataOpus,
			RemoteRenderAppDataDirectReference,
			RemoteRenderLaunchBlendedApplicationObject,
			RemoteRenderLaunchBlendedObjectFile,
			RemoteRenderRequestFileContents
		};

        /// <summary>
        /// The tag given to VsLogger.LogError on each error this class logs.
        /// </summary>
        private const string LOGTAG = "PAPI-Messages";

		/// <summary>
		/// Tells JSONToObject which payload class to build.
		/// </summary>
		public EMessageType eMessageType;
		/// <summary>
		/// A MessageData payload, or null for messages that have no data.
		/// </summary>
		public object messageSpecificData;
		/// <summary>
		/// Set by each Build. OpenLocal.Build always uses 0.
		/// </summary>
		public int requestId;

		// Constructor
		public Messages(EMessageType eRequestType_, object messageSpecificData_, int requestId_)
		{
			// Store Request Type	
			eMessageType = eRequestType_;

			// Store Message Specific Data (if any)
			messageSpecificData = messageSpecificData_;

			// No validation is done. Any type, any payload object (including null) and any request
			// id are accepted together.
			requestId = requestId_;
		}

        /// <summary>
        /// Decodes the entire array as UTF-8 JSON with a fresh serializer using default settings.
        /// JSON properties with no matching field are ignored, and fields missing from the JSON
        /// keep their defaults. The `as T` cast yields null rather than throwing if the result is
        /// not a T. JSON exceptions are not caught here and propagate to the caller.
        /// </summary>
        public static T MyDeserialize<T>(byte[] data) where T : class
        {
            using (var ms = new MemoryStream(data)) // No buffering is necessary.
            {
                using (var sr = new StreamReader(ms, Encoding.UTF8))
                {
                    JsonSerializer accessor = JsonSerializer.Create();
                    return accessor.Deserialize(sr, typeof(T)) as T;
                }
            }
        }

        /// <summary>
        /// Reads only the segment's range. A segment with offset 16 and count 40 decodes bytes 16
        /// through 55 of the underlying array. Otherwise it behaves like the byte-array overload.
        /// </summary>
        public static T MyDeserialize<T>(ArraySegment<byte> data) where T : class
        {
            using (var ms = new MemoryStream(data.Array, data.Offset, data.Count)) // No buffering is necessary.
            {
                using (var sr = new StreamReader(ms, Encoding.UTF8))
                {
                    JsonSerializer accessor = JsonSerializer.Create();
                    return accessor.Deserialize(sr, typeof(T)) as T;
                }
            }
        }

        /// <summary>
        /// Wraps bytes 0 to jsonBufferLength-1, so a 4096-byte receive buffer holding 120 valid
        /// bytes is decoded from its first 120. The ArraySegment constructor runs before the try in
        /// the other overload, so a null buffer or an out-of-range length throws to the caller
        /// instead of being logged.
        /// </summary>
        public static object JSONToObject(EMessageType eMessageType, byte[] jsonBuffer, int jsonBufferLength)
        {
            ArraySegment<byte> data = new ArraySegment<byte>(jsonBuffer, 0, jsonBufferLength);
            return JSONToObject(eMessageType, data);
        }

        // Convert application json string into an object
        public static object JSONToObject(EMessageType eMessageType, ArraySegment<byte> jsonData)
		{
			// Every deserialization exception, including malformed JSON and a failing constructor,
			// is caught below and turned into a logged null.
			try
			{
				// A new payload type needs a case here. Without one, messages of that type decode
				// to null through the default branch.
				switch (eMessageType)
				{
					// OpenLocal has no fields, so a successful decode only confirms the JSON was
					// readable.
					case EMessageType.OpenLocal:
						return MyDeserialize<MessageData.OpenLocal>(jsonData);

					case EMessageType.Close:
						return MyDeserialize<MessageData.Close>(jsonData);

					// Only the outer event is decoded here. objectDataAsJson stays a string for
					// the caller to deserialize.
					case EMessageType.ClientEvent:
						return MyDeserialize<MessageData.ClientEvent>(jsonData);

					case EMessageType.ClientMetrics:
						// Uses ClientMetrics' private [JsonConstructor] constructor, so version
						// comes from the JSON, not from the constant.
						return MyDeserialize<MessageData.ClientMetrics>(jsonData);

					case EMessageType.SetDefaultAudioDriversToVrDevice:
						return MyDeserialize<MessageData.SetDefaultAudioDriversToVrDevice>(jsonData);

					case EMessageType.RestorePreviousDefaultAudioDrivers:
						return MyDeserialize<MessageData.RestorePreviousDefaultAudioDrivers>(jsonData);

					case EMessageType.GetPlatformCapabilities:
						return MyDeserialize<MessageData.GetPlatformCapabilities>(jsonData);

					case EMessageType.MetricsStart:
						return MyDeserialize<MessageData.MetricsStart>(jsonData);

					case EMessageType.MetricsStop:
						return MyDeserialize<MessageData.MetricsStop>(jsonData);

					case EMessageType.ApplicationEventsStart:
						return MyDeserialize<MessageData.ApplicationEventsStart>(jsonData);

					case EMessageType.ApplicationEventsStop:
						return MyDeserialize<MessageData.ApplicationEventsStop>(jsonData);

					case EMessageType.ApplicationLaunchByGuid:
						return MyDeserialize<MessageData.ApplicationLaunchByGuid>(jsonData);

					case EMessageType.ApplicationLaunchByFilename:
						return MyDeserialize<MessageData.ApplicationLaunchByFilename>(jsonData);

					case EMessageType.ApplicationClose:
						return MyDeserialize<MessageData.ApplicationClose>(jsonData);

					case EMessageType.StreamStart:
						return MyDeserialize<MessageData.StreamStart>(jsonData);

					case EMessageType.StreamUpdate:
						// Whatever StreamUpdate's constructor does with its arguments, the
						// aspectRatio field is filled from the JSON rather than from a Build call.
						return MyDeserialize<MessageData.StreamUpdate>(jsonData);

					case EMessageType.StreamTouch:
						return MyDeserialize<MessageData.StreamTouch>(jsonData);

					case EMessageType.StreamStop:
						return MyDeserialize<MessageData.StreamStop>(jsonData);

					case EMessageType.StreamPauseAll:
						return MyDeserialize<MessageData.StreamPauseAll>(jsonData);

					// HeadsetOff has no fields. Decoding yields an empty instance whose class
					// marks the request.
					case EMessageType.HeadsetOff:
						return MyDeserialize<MessageData.HeadsetOff>(jsonData);

					case EMessageType.HeadsetOn:
						return MyDeserialize<MessageData.HeadsetOn>(jsonData);

					case EMessageType.SendSAS:
						return MyDeserialize<MessageData.SendSAS>(jsonData);

					case EMessageType.StreamResumeAll:
						return MyDeserialize<MessageData.StreamResumeAll>(jsonData);

					case EMessageType.MouseEventsControl:
						return MyDeserialize<MessageData.MouseEventsControl>(jsonData);

					case EMessageType.MousePassthruControl:
						return MyDeserialize<MessageData.MousePassthruControl>(jsonData);

					case EMessageType.MouseSetPosition:
						return MyDeserialize<MessageData.MouseSetPosition>(jsonData);

					case EMessageType.MouseScroll:
						return MyDeserialize<MessageData.MouseScroll>(jsonData);

					case EMessageType.MousePositionScroll:
						return MyDeserialize<MessageData.MousePositionScroll>(jsonData);

					case EMessageType.MouseClick:
						return MyDeserialize<MessageData.MouseClick>(jsonData);

					case EMessageType.MousePositionClick:
						return MyDeserialize<MessageData.MousePositionClick>(jsonData);

					case EMessageType.TouchClick:
						return MyDeserialize<MessageData.TouchClick>(jsonData);

					// MouseTrailsControl's enum value comes after the manager messages, but its
					// case sits here with the other input messages; case order has no effect.
					case EMessageType.MouseTrailsControl:
						return MyDeserialize<MessageData.MouseTrailsControl>(jsonData);

					case EMessageType.KeyPush:
						return MyDeserialize<MessageData.KeyPush>(jsonData);

					case EMessageType.KeyboardEventsControl:
						return MyDeserialize<MessageData.KeyboardEventsControl>(jsonData);

					case EMessageType.KeyboardPassthruControl:
						return MyDeserialize<MessageData.KeyboardPassthruControl>(jsonData);

					case EMessageType.GetAudioDevices:
						return MyDeserialize<MessageData.GetAudioDevices>(jsonData);

					case EMessageType.SetAudioDevice:
						return MyDeserialize<MessageData.SetAudioDevice>(jsonData);

					case EMessageType.FileExists:
						return MyDeserialize<MessageData.FileExists>(jsonData);
					case EMessageType.FileCopy:
						return MyDeserialize<MessageData.FileCopy>(jsonData);
					case EMessageType.FileDelete:
						return MyDeserialize<MessageData.FileDelete>(jsonData);
					case EMessageType.FileMove:
						return MyDeserialize<MessageData.FileMove>(jsonData);
					case EMessageType.FileInformation:
						return MyDeserialize<MessageData.FileInformation>(jsonData);
					case EMessageType.FileThumbnail:
						return MyDeserialize<MessageData.FileThumbnail>(jsonData);
					case EMessageType.FileSize:
						return MyDeserialize<MessageData.FileSize>(jsonData);
					case EMessageType.FileReadAllBytes:
						return MyDeserialize<MessageData.FileReadAllBytes>(jsonData);
					case EMessageType.FileReadAllLines:
						return MyDeserialize<MessageData.FileReadAllLines>(jsonData);
					case EMessageType.FileReadAllText:
						return MyDeserialize<MessageData.FileReadAllText>(jsonData);
					// The base64 text in the JSON is turned back into a byte array.
					case EMessageType.FileWriteAllBytes:
						return MyDeserialize<MessageData.FileWriteAllBytes>(jsonData);
					case EMessageType.FileOpen:
						return MyDeserialize<MessageData.FileOpen>(jsonData);
					case EMessageType.FileSeek:
						return MyDeserialize<MessageData.FileSeek>(jsonData);
					case EMessageType.FileRead:
						return MyDeserialize<MessageData.FileRead>(jsonData);
					case EMessageType.FileWrite:
						return MyDeserialize<MessageData.FileWrite>(jsonData);
					case EMessageType.FileClose:
						return MyDeserialize<MessageData.FileClose>(jsonData);
					case EMessageType.DirectoryExists:
						return MyDeserialize<MessageData.DirectoryExists>(jsonData);
					case EMessageType.DirectoryGetDrives:
						return MyDeserialize<MessageData.DirectoryGetDrives>(jsonData);
					case EMessageType.DirectoryGetFileSystemEntries:
						return MyDeserialize<MessageData.DirectoryGetFileSystemEntries>(jsonData);
					case EMessageType.DirectoryCreate:
						return MyDeserialize<MessageData.DirectoryCreate>(jsonData);
					case EMessageType.DirectoryDelete:
						return MyDeserialize<MessageData.DirectoryDelete>(jsonData);
					case EMessageType.DirectoryGetSpecialFolderPath:
						return MyDeserialize<MessageData.DirectoryGetSpecialFolderPath>(jsonData);

					// This is the only type whose body the catch path hides from the log.
					case EMessageType.Authenticate:
						return MyDeserialize<MessageData.Authenticate>(jsonData);

					case EMessageType.ClientCapabilities:
						return MyDeserialize<MessageData.ClientCapabilities>(jsonData);

					case EMessageType.ClientStaticSettings:
						return MyDeserialize<MessageData.ClientStaticSettings>(jsonData);

					case EMessageType.ClientDynamicSettings:
						return MyDeserialize<MessageData.ClientDynamicSettings>(jsonData);

					case EMessageType.NetworkReceivedFrameInfo:
						return MyDeserialize<MessageData.NetworkReceivedFrameInfo>(jsonData);

					case EMessageType.AudioCaptureStreamStart:
						return MyDeserialize<MessageData.AudioCaptureStreamStart>(jsonData);

					case EMessageType.AudioGetState:
						return MyDeserialize<MessageData.AudioGetState>(jsonData);

					case EMessageType.AudioSetVolume:
						return MyDeserialize<MessageData.AudioSetVolume>(jsonData);

					case EMessageType.AudioSetMuteState:
						return MyDeserialize<MessageData.AudioSetMuteState>(jsonData);

					case EMessageType.AudioCaptureStreamStop:
						// AudioCaptureStreamStop has no fields, so the result is always an empty
						// instance when the JSON parses.
						return MyDeserialize<MessageData.AudioCaptureStreamStop>(jsonData);

					case EMessageType.StreamDroppedFrame:
						// StreamDroppedFrame has only a private constructor, and it is marked
						// [JsonConstructor] so the deserializer can still create it.
						return MyDeserialize<MessageData.StreamDroppedFrame>(jsonData);

					case EMessageType.ClipboardSetText:
						return MyDeserialize<MessageData.ClipboardSetText>(jsonData);

					case EMessageType.VirtualMicrophoneStart:
						return MyDeserialize<MessageData.VirtualMicrophoneStart>(jsonData);

					case EMessageType.VirtualMicrophoneStop:
						return MyDeserialize<MessageData.VirtualMicrophoneStop>(jsonData);

					case EMessageType.VirtualWebcamStart:
						return MyDeserialize<MessageData.VirtualWebcamStart>(jsonData);

					case EMessageType.VirtualWebcamStop:
						return MyDeserialize<MessageData.VirtualWebcamStop>(jsonData);

					case EMessageType.DebugCommand:
						return MyDeserialize<MessageData.DebugCommand>(jsonData);

					// Types with no case, such as ClientMinimize, OpenRemote, ClientLog,
					// ClipboardGetText, both polling messages and every Manager* type, log
					// "Unknown request" and return null.
					default:
						global::VsLogger.LogError(LOGTAG, String.Format("Unknown request: RequestType: {0}", eMessageType));
						return null;
				}
			} 
			catch(Exception e)
			{
				// The branches are checked in order. For Authenticate, a masked marker is logged
				// at any length. Otherwise, a body over 400 bytes logs only its first 400, an
				// empty one logs a marker, and a body of 1 to 400 bytes (for example 150) is
				// logged whole.
				string json;
				// Log only the part of the buffer that we attempted to decode
				if (eMessageType == EMessageType.Authenticate)
				{
					// credentials are never written to the log
					json = "*** credentials not logged ***";
				}
				else if (jsonData.Count > 400)
				{
					// JSON too long
					var jsonSomeBytes = Encoding.UTF8.GetString(jsonData.Array, jsonData.Offset, 400);
					// The Math.Min guard keeps Substring in range when decoding 400 bytes gives
					// fewer than 400 characters, as multi-byte UTF-8 does. A character cut at byte
					// 400 decodes as a replacement character.
					json = String.Format("JSON (truncated): {0}", jsonSomeBytes.Substring(0, Math.Min(400, jsonSomeBytes.Length)));
				}
				else if (jsonData.Count == 0)
				{
					// zero length JSON string
					json = String.Format("*** zero length JSON string ***");
				}
				else
				{
					// short JSON string
					json = Encoding.UTF8.GetString(jsonData.Array, jsonData.Offset, jsonData.Count);
				}
				// e.ToString() includes the exception type, message and stack trace, so each
				// failure produces one long log entry.
				global::VsLogger.LogError(LOGTAG, String.Format(
					"Exception caught while handling request - Unable to decode json.  Make sure constructor is public , eRequestType: {0}, json: {1}, e: {2}",
						eMessageType, json, e.ToString()));
				// Returns the same null as the default branch, so callers cannot tell an unknown
				// type from undecodable JSON by the return value alone.
				return null;
			}
		}

		// This function is used to serialize any object to a json string
		public static string ObjectToJSON(object item)
		{
			// A null item gives "", while a failed encoding gives null. A caller can tell "no
			// payload" from "encoding failed" by checking for null before checking for empty.
			if (item == null)
			{
				return "";
			}

			try
			{
				// Default settings apply: public fields are written, enums become numbers and byte
				// arrays become base64. No type information is added, which is why decoding must
				// be told the EMessageType.
				return JsonConvert.SerializeObject(item);
			}
			catch
			{
				// Any exception is caught here and the method returns null.
				global::VsLogger.LogError(LOGTAG, "Error encoding in json");
				return null;
			}
		}
	}
}

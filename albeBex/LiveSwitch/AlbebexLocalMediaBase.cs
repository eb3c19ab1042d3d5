using static albeBex.ClientDataTypes;
using FM.LiveSwitch;
using FM.LiveSwitch.Yuv;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Local media with the same null recorder and view sink setup as the remote side, plus a
    /// simulcast switch taken from the constructor.
    /// </summary>
    public abstract class AlbebexLocalMediaBase : RtcLocalMedia<object>
    {
		public ELiveSwitchConnectionDataType DataType { get; private set; }
        public EVideoCodec VideoCodec { get; protected set; }

        public AlbebexLocalMediaBase(ELiveSwitchConnectionDataType dataType, EVideoCodec videoCodec, bool useVideoSimulcast)
			: base(!LiveSwitchManager.IsConnectionTypeUsingAudio(dataType), !LiveSwitchManager.IsConnectionTypeUsingVideo(dataType)) // Code Smell: virtual methods called in constructor
		{
			DataType = dataType;
            VideoCodec = videoCodec;

			// Assigned after base construction, so it only affects tracks that are built later.
			VideoSimulcastDisabled = !useVideoSimulcast;
		}

		protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
		{
			return new ImageConverter(outputFormat);
		}

		protected override AudioSink CreateAudioRecorder(AudioFormat inputFormat)
		{
			// For now we just want "plain" video chats without the ability to save them. This will replicate same setup as CreateImageConverter().
			// We could choose to support video recording in the future.
			// Future code may variable with media types passed into constructor such as "Audio", "VideoAudio", "VideoOnly"
			return null;
		}

		protected override VideoSink CreateVideoRecorder(VideoFormat inputFormat)
		{
            // For now we just want "plain" video chats without the ability to save them. This will replicate same setup as CreateImageConverter().
            // We could choose to support video recording in the future.
            // Future code may variable with media types passed into constructor such as "Audio", "VideoAudio", "VideoOnly"
            return null;
		}

		/// <summary>
		/// No local preview is rendered.
		/// </summary>
		protected override ViewSink<object> CreateViewSink()
		{
			return null;
		}
    }
}

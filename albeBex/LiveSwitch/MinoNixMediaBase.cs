using static albeBex.ClientDataTypes;
using FM.LiveSwitch;
using FM.LiveSwitch.Yuv;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Remote media with recording and the view sink hooks turned off; the base constructor flags
    /// disable audio or video when the data type does not use them.
    /// </summary>
    public abstract class MinoNixMediaBase : RtcRemoteMedia<object>
    {
        public ELiveSwitchConnectionDataType DataType { get; private set; }
        public EVideoCodec VideoCodec { get; protected set; }

        public MinoNixMediaBase(ELiveSwitchConnectionDataType dataType, EVideoCodec videoCodec) 
            : base(!LiveSwitchManager.IsConnectionTypeUsingAudio(dataType), !LiveSwitchManager.IsConnectionTypeUsingVideo(dataType)) // Code Smell: virtual methods called in constructor
        {
            DataType = dataType;
            VideoCodec = videoCodec;
        }

        protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
        {
            return new ImageConverter(outputFormat);
        }

        /// <summary>
        /// Returning null means no recorder is created, so incoming audio is never saved.
        /// </summary>
        protected override AudioSink CreateAudioRecorder(AudioFormat inputFormat)
        {
            // For now we just want "plain" video chats without the ability to save them. This will replicate same setup as CreateImageConverter().
            // We could choose to support video recording in the future.
            // Future code may variable with media types passed into constructor such as "Audio", "VideoAudio", "VideoOnly"
            return null;
        }

        /// <summary>
        /// Returning null means no recorder is created, so incoming video is never saved.
        /// </summary>
        protected override VideoSink CreateVideoRecorder(VideoFormat inputFormat)
        {
            // For now we just want "plain" video chats without the ability to save them. This will replicate same setup as CreateImageConverter().
            // We could choose to support video recording in the future.
            // Future code may variable with media types passed into constructor such as "Audio", "VideoAudio", "VideoOnly"
            return null;
        }
    }
}

namespace albeBex.Platform
{
    /// <summary>
    /// The virtual webcam driver's input: frames from the client's camera (the remote server's ClientManager, a local
    /// client's VirtualWebcamSendData) are handed to the native albeBex DLL, which feeds the driver.
    /// </summary>
    public static class VirtualWebcam
    {
        /// <summary>rgb24 holds width * height * 3 bytes, R G B, rows top down.</summary>
        public static void SendRGBData(byte[] rgb24, int width, int height)
        {
            AlbeBexDLL.VirtualWebcamSendRGBData(rgb24, width, height);
        }
    }
}

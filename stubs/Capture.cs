// Plain stand-in for the NyARToolkitCSUtils.Capture camera: it plays back one picture file, named by the
// environment variable CAPTURE_IMAGE, as 32-bit BGRX frames (rows top-down) on a thread of its own.
// Only the members that the program calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace NyARToolkitCSUtils.Capture
{
    public interface CaptureListener
    {
        void OnBuffer(CaptureDevice i_sender, double i_sample_time, IntPtr i_buffer, int i_buffer_len);
    }

    public class CaptureDevice
    {
        public int video_width, video_height, video_bit_count = 32;
        public bool video_vertical_flip = false;
        private CaptureListener listener;
        private IntPtr frame;
        private int frameLength, interval;
        private Thread thread;
        private volatile bool running;

        public void SetCaptureListener(CaptureListener i_listener) { listener = i_listener; }

        // The picture is scaled to the asked size and kept as the one frame that is played back.
        public void PrepareCapture(int i_width, int i_height, float i_frame_rate)
        {
            video_width = i_width;
            video_height = i_height;
            interval = (int)(1000 / i_frame_rate);
            using (Image picture = Image.FromFile(Environment.GetEnvironmentVariable("CAPTURE_IMAGE")))
            using (Bitmap scaled = new Bitmap(picture, i_width, i_height))
            {
                BitmapData bits = scaled.LockBits(new Rectangle(0, 0, i_width, i_height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                frameLength = bits.Stride * i_height;
                byte[] copy = new byte[frameLength];
                Marshal.Copy(bits.Scan0, copy, 0, frameLength);
                scaled.UnlockBits(bits);
                frame = Marshal.AllocHGlobal(frameLength);
                Marshal.Copy(copy, 0, frame, frameLength);
            }
        }

        public void StartCapture()
        {
            running = true;
            thread = new Thread(() =>
            {
                DateTime start = DateTime.Now;
                while (running)
                {
                    listener.OnBuffer(this, (DateTime.Now - start).TotalSeconds, frame, frameLength);
                    Thread.Sleep(interval);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void StopCapture()
        {
            running = false;
            thread.Join();
        }
    }
}

/*
 * Reads the primary display's current refresh rate through the Win32 EnumDisplaySettings call and
 * caches it. The BeginAnimationWithFrameRate extension uses that rate as the desired frame rate
 * for WPF animations, so they follow the display instead of a fixed default.
 */
using System.Runtime.InteropServices;

using System.Windows;

using App.Strings;

namespace App.Verification
{
    internal static class RefreshRateHelper
    {
        /// <summary>
        /// Mode number -1 asks for the current settings rather than an enumerated display mode.
        /// </summary>
        private const int EnumCurrentSettings = -1;
        private static int cachedRate;

        /// <summary>
        /// A sequential layout with Unicode strings, so the marshalled struct matches the wide
        /// settings structure the API fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            public ushort SpecVersion;
            public ushort DriverVersion;
            public ushort Size;
            public ushort DriverExtra;
            public uint Fields;
            public int Orientation;
            public int PaperSize;
            public uint PaperLength;
            public uint PaperWidth;
            public short Scale;
            public short Copies;
            public short DefaultSource;
            public short PrintQuality;
            public short Color;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FormName;
            public ushort LogPixels;
            public uint BitsPerPel;
            public uint PelsWidth;
            public uint PelsHeight;
            public uint DisplayFlags;
            public uint DisplayFrequency;
            public uint IcmMethod;
            public uint IcmIntent;
            public uint MediaType;
            public uint DitherType;
            public uint Reserved1;
            public uint Reserved2;
            public uint PanningWidth;
            public uint PanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DevMode devMode);
        public static int GetRefreshRate()
        {
            // Once a rate is cached, the display is not queried again until ResetCache sets the
            // cache back to zero.
            if (cachedRate > 0) return cachedRate;
            var mode = new DevMode { DeviceName = StringTable.LazyString14(), FormName = StringTable.LazyString14() };
            // Size must hold the struct's marshalled size so the API knows how much of it to fill.
            mode.Size = (ushort)Marshal.SizeOf<DevMode>();
            try
            {
                // Rates of 0 or 1 are ignored. Other rates are clamped to the range 60 to 200, so
                // 240 becomes 200 and 50 becomes 60.
                if (EnumDisplaySettings(null, EnumCurrentSettings, ref mode) && mode.DisplayFrequency > 1) cachedRate = (int)Math.Clamp(mode.DisplayFrequency, 60u, 200u);
            }
            catch
            {
            }

            // A failed call, an ignored rate or an exception all leave the cache at zero, and the
            // rate falls back to 60.
            if (cachedRate <= 0) cachedRate = 60;
            return cachedRate;
        }
        public static void ResetCache()
        {
            cachedRate = 0;
        }

        public static void BeginAnimationWithFrameRate(this System.Windows.Media.Animation.IAnimatable target, DependencyProperty dp, System.Windows.Media.Animation.AnimationTimeline? animation)
        {
            // A frame rate already set locally on the animation is kept, and only unset ones
            // receive the display rate. A null animation is still passed on, which clears the
            // animation on that property.
            if (animation is not null && animation.ReadLocalValue(System.Windows.Media.Animation.Timeline.DesiredFrameRateProperty) == DependencyProperty.UnsetValue) System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(animation, GetRefreshRate());
            target.BeginAnimation(dp, animation);
        }
    }
}

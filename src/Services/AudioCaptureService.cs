/*
 * Defines the data shapes passed between audio capture code and its consumers. AudioDeviceItem
 * pairs a display Name with a DshowName and a DeviceNumber. AudioLevelEventArgs reports
 * per-channel peak, decibel and clip values for both input and output.
 */
using System;

namespace CydeTec.Services
{
    public class AudioDeviceItem
    {
        public string Name { get; set; } = "";
        public string DshowName { get; set; } = "";
        public int DeviceNumber { get; set; }
        /// <summary>
        /// Returning Name lets any list control that calls ToString show the device by its display
        /// name alone.
        /// </summary>
        public override string ToString() => Name;
    }

    public class AudioLevelEventArgs : EventArgs
    {
        public float InPeakL { get; set; }
        public float InPeakR { get; set; }
        public float InDbL { get; set; }
        public float InDbR { get; set; }
        public bool InClipL { get; set; }
        public bool InClipR { get; set; }

        /// <summary>
        /// The Out* values are the ones returned by the unprefixed PeakL, DbL, ClipL and matching
        /// right-channel properties below.
        /// </summary>
        public float OutPeakL { get; set; }
        public float OutPeakR { get; set; }
        public float OutDbL { get; set; }
        public float OutDbR { get; set; }
        public bool OutClipL { get; set; }
        public bool OutClipR { get; set; }

        // Propiedades de conveniencia que devuelven los niveles de salida
        public float PeakL => OutPeakL;
        public float PeakR => OutPeakR;
        public float DbL => OutDbL;
        public float DbR => OutDbR;
        public bool ClipL => OutClipL;
        public bool ClipR => OutClipR;
    }
}

namespace CydeTec.Models
{
    /// <summary>
    /// A named set of DSP values; factory presets live in code, user presets in presets.json.
    /// </summary>
    public class DspPreset
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsFactory { get; set; }

        public bool HighPass { get; set; }
        public float HighPassFreq { get; set; }

        public bool EqEnabled { get; set; }
        public float BassGainDb { get; set; }
        public float WarmthGainDb { get; set; }
        public float MidGainDb { get; set; }
        public float TrebleGainDb { get; set; }

        public bool AgcEnabled { get; set; }
        public float AgcDrive { get; set; }

        public bool LimiterEnabled { get; set; }
        public float LimiterCeilingDb { get; set; }
    }
}

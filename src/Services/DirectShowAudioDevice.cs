using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Windows.Threading;
using NAudio.Wave;
using Microsoft.Win32;
using CydeTec.Services;

namespace CydeTec.Services
{
    /// <summary>
    /// Holds a device name and an alternative name for the same device.
    /// </summary>
    public class DirectShowAudioDevice
    {
        public string Name { get; set; } = "";
        public string AlternativeName { get; set; } = "";
    }
}

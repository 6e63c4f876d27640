/*
 * Plain holder for two device name strings, Name and AlternativeName.
 */
namespace CydeTec.Services
{
    public class DirectShowAudioDevice
    {
        public string Name { get; set; } = "";
        public string AlternativeName { get; set; } = "";
    }
}

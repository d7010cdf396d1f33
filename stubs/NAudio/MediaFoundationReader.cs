// Stands in for NAudio.Wasapi's MediaFoundationReader (Windows' own decoders) off Windows: it
// decodes WAV files through NAudio.Core's WaveFileReader; any other format throws, so the caller
// hands the file to the page to decode.
namespace NAudio.Wave;

public class MediaFoundationReader(string file) : WaveFileReader(file);

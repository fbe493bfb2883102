/*
 * Recognizer fed float sample buffers, returning caption updates per call and from Finish.
 */
namespace Ixdano.Core;

public interface ISpeechRecognizer : IDisposable
{
    IReadOnlyList<CaptionUpdate> AcceptSamples(float[] samples);
    IReadOnlyList<CaptionUpdate> Finish();
}

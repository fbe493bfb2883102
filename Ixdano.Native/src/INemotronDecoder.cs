namespace Ixdano.Native;

/// <summary>
/// One recognizer stream as NemotronSpeechRecognizer drives it: samples in, decode while ready,
/// read the result, and reset at an endpoint.
/// </summary>
internal interface INemotronDecoder : IDisposable
{
    bool IsReady { get; }

    bool IsEndpoint { get; }

    void Accept(float[] samples);

    void Decode();

    void Reset();

    void InputFinished();

    NemotronResult Result();
}

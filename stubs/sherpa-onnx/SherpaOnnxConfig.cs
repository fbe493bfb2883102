/*
 * Stand-in for the configuration structs of the sherpa-onnx managed package (org.k2fsa.sherpa.onnx),
 * which is not served here. Only the fields Ixdano sets are declared; the layout is sequential and
 * matches native/sherpa-onnx-c-api.c field for field, because Utf8NativeConfig marshals these
 * structs and hands the block to the native library.
 */
using System.Runtime.InteropServices;

namespace SherpaOnnx;

[StructLayout(LayoutKind.Sequential)]
public struct FeatureConfig
{
    public int SampleRate;
    public int FeatureDim;
}

[StructLayout(LayoutKind.Sequential)]
public struct OnlineTransducerModelConfig
{
    public string Encoder;
    public string Decoder;
    public string Joiner;
}

[StructLayout(LayoutKind.Sequential)]
public struct OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string Provider;
}

[StructLayout(LayoutKind.Sequential)]
public struct OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OnlineModelConfig ModelConfig;
    public string DecodingMethod;
    public int EnableEndpoint;
    public float Rule1MinTrailingSilence;
    public float Rule2MinTrailingSilence;
    public float Rule3MinUtteranceLength;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineSpeakerSegmentationPyannoteModelConfig
{
    public string Model;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote;
    public int NumThreads;
    public string Provider;
}

[StructLayout(LayoutKind.Sequential)]
public struct SpeakerEmbeddingExtractorConfig
{
    public string Model;
    public int NumThreads;
    public string Provider;
}

[StructLayout(LayoutKind.Sequential)]
public struct FastClusteringConfig
{
    public int NumClusters;
    public float Threshold;
}

[StructLayout(LayoutKind.Sequential)]
public struct OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerSegmentationModelConfig Segmentation;
    public SpeakerEmbeddingExtractorConfig Embedding;
    public FastClusteringConfig Clustering;
}

/*
 * Stand-in for the native sherpa-onnx-c-api library; it is not sherpa-onnx and runs no model.
 * It exports only the functions Ixdano imports and reads their configuration through the same
 * struct layout as stubs/sherpa-onnx/SherpaOnnxConfig.cs. Everything it returns is computed from
 * the audio it is given, cut into 20 ms frames of 16 kHz samples:
 * - the recognizer turns each stretch of voiced frames into one numbered word ("word1", "word2"
 *   ...) with its timestamp, and reports an endpoint after the configured trailing silence;
 * - the speaker diarizer returns one segment per voiced stretch and clusters the stretches into
 *   speakers by their pitch, estimated from zero crossings.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FRAME_SAMPLES 320  /* 20 ms at 16 kHz */
#define VOICED_RMS 0.01f   /* a frame at or above this RMS is voiced */
#define GAP_FRAMES 5       /* 100 ms of silence ends a voiced stretch */

/* ---- configuration, laid out like the managed structs ---- */

typedef struct {
  int32_t sample_rate;
  int32_t feature_dim;
} SherpaOnnxFeatureConfig;

typedef struct {
  const char *encoder;
  const char *decoder;
  const char *joiner;
} SherpaOnnxOnlineTransducerModelConfig;

typedef struct {
  SherpaOnnxOnlineTransducerModelConfig transducer;
  const char *tokens;
  int32_t num_threads;
  const char *provider;
} SherpaOnnxOnlineModelConfig;

typedef struct {
  SherpaOnnxFeatureConfig feat_config;
  SherpaOnnxOnlineModelConfig model_config;
  const char *decoding_method;
  int32_t enable_endpoint;
  float rule1_min_trailing_silence;
  float rule2_min_trailing_silence;
  float rule3_min_utterance_length;
} SherpaOnnxOnlineRecognizerConfig;

typedef struct {
  const char *model;
} SherpaOnnxOfflineSpeakerSegmentationPyannoteModelConfig;

typedef struct {
  SherpaOnnxOfflineSpeakerSegmentationPyannoteModelConfig pyannote;
  int32_t num_threads;
  const char *provider;
} SherpaOnnxOfflineSpeakerSegmentationModelConfig;

typedef struct {
  const char *model;
  int32_t num_threads;
  const char *provider;
} SherpaOnnxSpeakerEmbeddingExtractorConfig;

typedef struct {
  int32_t num_clusters;
  float threshold;
} SherpaOnnxFastClusteringConfig;

typedef struct {
  SherpaOnnxOfflineSpeakerSegmentationModelConfig segmentation;
  SherpaOnnxSpeakerEmbeddingExtractorConfig embedding;
  SherpaOnnxFastClusteringConfig clustering;
} SherpaOnnxOfflineSpeakerDiarizationConfig;

/* Read by the caller as a packed array of start, end and speaker. */
typedef struct {
  float start;
  float end;
  int32_t speaker;
} SherpaOnnxOfflineSpeakerDiarizationSegment;

/* ---- shared helpers ---- */

static int NonEmptyFile(const char *path) {
  if (path == NULL || *path == 0) return 0;
  FILE *file = fopen(path, "rb");
  if (file == NULL) return 0;
  int ok = fseek(file, 0, SEEK_END) == 0 && ftell(file) > 0;
  fclose(file);
  return ok;
}

static int IsVoiced(const float *samples, int count) {
  double energy = 0;
  for (int i = 0; i < count; i++) energy += (double)samples[i] * samples[i];
  return count > 0 && sqrt(energy / count) >= VOICED_RMS;
}

/* ---- streaming recognizer ---- */

typedef struct {
  int32_t enable_endpoint;
  float rule1, rule2, rule3;
} SherpaOnnxOnlineRecognizer;

typedef struct {
  float *pending;       /* accepted samples not decoded yet */
  int64_t pending_count, pending_capacity;
  int finished;
  int64_t frames;        /* frames decoded since the stream began */
  int64_t segment_start; /* frame where the current utterance began */
  int64_t silent_frames; /* trailing silent frames of the current utterance */
  int in_stretch;
  int32_t words;         /* words so far; numbering continues across resets */
  int32_t segment;
  int32_t *numbers;      /* words of the current utterance and their start frames */
  int64_t *starts;
  int32_t count, capacity;
  char language[32];
} SherpaOnnxOnlineStream;

const SherpaOnnxOnlineRecognizer *SherpaOnnxCreateOnlineRecognizer(
    const SherpaOnnxOnlineRecognizerConfig *config) {
  const SherpaOnnxOnlineModelConfig *model = &config->model_config;
  if (config->feat_config.sample_rate != 16000 || config->feat_config.feature_dim <= 0 ||
      model->num_threads < 1 || !NonEmptyFile(model->transducer.encoder) ||
      !NonEmptyFile(model->transducer.decoder) || !NonEmptyFile(model->transducer.joiner) ||
      !NonEmptyFile(model->tokens))
    return NULL;
  SherpaOnnxOnlineRecognizer *recognizer = calloc(1, sizeof(*recognizer));
  recognizer->enable_endpoint = config->enable_endpoint;
  recognizer->rule1 = config->rule1_min_trailing_silence;
  recognizer->rule2 = config->rule2_min_trailing_silence;
  recognizer->rule3 = config->rule3_min_utterance_length;
  return recognizer;
}

void SherpaOnnxDestroyOnlineRecognizer(const SherpaOnnxOnlineRecognizer *recognizer) {
  free((void *)recognizer);
}

const SherpaOnnxOnlineStream *SherpaOnnxCreateOnlineStream(
    const SherpaOnnxOnlineRecognizer *recognizer) {
  return recognizer == NULL ? NULL : calloc(1, sizeof(SherpaOnnxOnlineStream));
}

void SherpaOnnxDestroyOnlineStream(const SherpaOnnxOnlineStream *stream) {
  SherpaOnnxOnlineStream *s = (SherpaOnnxOnlineStream *)stream;
  if (s == NULL) return;
  free(s->pending);
  free(s->numbers);
  free(s->starts);
  free(s);
}

void SherpaOnnxOnlineStreamSetOption(const SherpaOnnxOnlineStream *stream, const char *key,
                                     const char *value) {
  SherpaOnnxOnlineStream *s = (SherpaOnnxOnlineStream *)stream;
  if (strcmp(key, "language") == 0) snprintf(s->language, sizeof(s->language), "%s", value);
}

void SherpaOnnxOnlineStreamAcceptWaveform(const SherpaOnnxOnlineStream *stream,
                                          int32_t sample_rate, const float *samples, int32_t n) {
  SherpaOnnxOnlineStream *s = (SherpaOnnxOnlineStream *)stream;
  (void)sample_rate; /* the caller always passes 16 kHz */
  if (s->pending_count + n > s->pending_capacity) {
    s->pending_capacity = (s->pending_count + n) * 2;
    s->pending = realloc(s->pending, s->pending_capacity * sizeof(float));
  }
  memcpy(s->pending + s->pending_count, samples, n * sizeof(float));
  s->pending_count += n;
}

int32_t SherpaOnnxIsOnlineStreamReady(const SherpaOnnxOnlineRecognizer *recognizer,
                                      const SherpaOnnxOnlineStream *stream) {
  (void)recognizer;
  return stream->pending_count >= FRAME_SAMPLES ||
         (stream->finished && stream->pending_count > 0);
}

/* Decodes every complete frame, and after InputFinished the last partial one too. */
void SherpaOnnxDecodeOnlineStream(const SherpaOnnxOnlineRecognizer *recognizer,
                                  const SherpaOnnxOnlineStream *stream) {
  SherpaOnnxOnlineStream *s = (SherpaOnnxOnlineStream *)stream;
  (void)recognizer;
  int64_t offset = 0;
  while (s->pending_count - offset >= FRAME_SAMPLES ||
         (s->finished && s->pending_count > offset)) {
    int64_t length = s->pending_count - offset;
    if (length > FRAME_SAMPLES) length = FRAME_SAMPLES;
    if (IsVoiced(s->pending + offset, (int)length)) {
      if (!s->in_stretch) {
        if (s->count == s->capacity) {
          s->capacity = s->capacity * 2 + 8;
          s->numbers = realloc(s->numbers, s->capacity * sizeof(int32_t));
          s->starts = realloc(s->starts, s->capacity * sizeof(int64_t));
        }
        s->numbers[s->count] = ++s->words;
        s->starts[s->count++] = s->frames;
      }
      s->in_stretch = 1;
      s->silent_frames = 0;
    } else if (++s->silent_frames >= GAP_FRAMES) {
      s->in_stretch = 0;
    }
    s->frames++;
    offset += length;
  }
  memmove(s->pending, s->pending + offset, (s->pending_count - offset) * sizeof(float));
  s->pending_count -= offset;
}

int32_t SherpaOnnxOnlineStreamIsEndpoint(const SherpaOnnxOnlineRecognizer *recognizer,
                                         const SherpaOnnxOnlineStream *stream) {
  /* Seconds, with 0.1 ms of slack so 60 frames meet a 1.2 s rule held as a float. */
  float trailing = stream->silent_frames * 0.02f + 1e-4f;
  float length = (stream->frames - stream->segment_start) * 0.02f + 1e-4f;
  return recognizer->enable_endpoint &&
         (trailing >= recognizer->rule1 ||
          (stream->count > 0 && trailing >= recognizer->rule2) ||
          length >= recognizer->rule3);
}

void SherpaOnnxOnlineStreamReset(const SherpaOnnxOnlineRecognizer *recognizer,
                                 const SherpaOnnxOnlineStream *stream) {
  SherpaOnnxOnlineStream *s = (SherpaOnnxOnlineStream *)stream;
  (void)recognizer;
  s->segment_start = s->frames;
  s->silent_frames = 0;
  s->in_stretch = 0;
  s->count = 0;
  s->segment++;
}

void SherpaOnnxOnlineStreamInputFinished(const SherpaOnnxOnlineStream *stream) {
  ((SherpaOnnxOnlineStream *)stream)->finished = 1;
}

/* Frames are 20 ms, so seconds are written from whole milliseconds without locale formatting. */
static int WriteSeconds(char *out, int64_t frames) {
  return sprintf(out, "%lld.%03lld", (long long)(frames * 20 / 1000), (long long)(frames * 20 % 1000));
}

const char *SherpaOnnxGetOnlineStreamResultAsJson(const SherpaOnnxOnlineRecognizer *recognizer,
                                                  const SherpaOnnxOnlineStream *stream) {
  (void)recognizer;
  const SherpaOnnxOnlineStream *s = stream;
  char *json = malloc(192 + (size_t)s->count * 64);
  char *p = json + sprintf(json, "{\"text\":\"");
  for (int i = 0; i < s->count; i++) p += sprintf(p, "%sword%d", i ? " " : "", s->numbers[i]);
  p += sprintf(p, "\",\"timestamps\":[");
  for (int i = 0; i < s->count; i++) {
    if (i) *p++ = ',';
    p += WriteSeconds(p, s->starts[i] - s->segment_start);
  }
  p += sprintf(p, "],\"start_time\":");
  p += WriteSeconds(p, s->segment_start);
  /* The language is user input; only plain letters and dashes are echoed into the JSON. */
  p += sprintf(p, ",\"segment\":%d,\"lang\":\"", s->segment);
  for (const char *c = s->language; *c; c++)
    if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || *c == '-') *p++ = *c;
  sprintf(p, "\"}");
  return json;
}

void SherpaOnnxDestroyOnlineStreamResultJson(const char *json) { free((void *)json); }

/* ---- offline speaker diarization ---- */

typedef struct {
  int32_t num_clusters;
  float threshold;
} SherpaOnnxOfflineSpeakerDiarization;

typedef struct {
  SherpaOnnxOfflineSpeakerDiarizationSegment *segments;
  int32_t count;
} SherpaOnnxOfflineSpeakerDiarizationResult;

typedef int32_t (*SherpaOnnxOfflineSpeakerDiarizationProgressCallback)(int32_t processed,
                                                                        int32_t total, void *arg);

const SherpaOnnxOfflineSpeakerDiarization *SherpaOnnxCreateOfflineSpeakerDiarization(
    const SherpaOnnxOfflineSpeakerDiarizationConfig *config) {
  if (!NonEmptyFile(config->segmentation.pyannote.model) ||
      !NonEmptyFile(config->embedding.model) || config->segmentation.num_threads < 1 ||
      config->embedding.num_threads < 1)
    return NULL;
  SherpaOnnxOfflineSpeakerDiarization *diarization = calloc(1, sizeof(*diarization));
  diarization->num_clusters = config->clustering.num_clusters;
  diarization->threshold = config->clustering.threshold;
  return diarization;
}

void SherpaOnnxDestroyOfflineSpeakerDiarization(const SherpaOnnxOfflineSpeakerDiarization *sd) {
  free((void *)sd);
}

/* The stand-in segmentation and embedding "models" work on 16 kHz audio. */
int32_t SherpaOnnxOfflineSpeakerDiarizationGetSampleRate(
    const SherpaOnnxOfflineSpeakerDiarization *sd) {
  (void)sd;
  return 16000;
}

/*
 * Finds the voiced stretches, gives each a pitch in octaves (log2 of the zero-crossing rate),
 * then clusters them agglomeratively: the two closest clusters merge until the requested number
 * of speakers is left or, with no number given, while they are closer than the threshold.
 */
const SherpaOnnxOfflineSpeakerDiarizationResult *
SherpaOnnxOfflineSpeakerDiarizationProcessWithCallback(
    const SherpaOnnxOfflineSpeakerDiarization *sd, const float *samples, int32_t n,
    SherpaOnnxOfflineSpeakerDiarizationProgressCallback callback, void *arg) {
  if (sd == NULL || samples == NULL || n < 0) return NULL;
  int64_t total_frames = (n + FRAME_SAMPLES - 1) / FRAME_SAMPLES;
  SherpaOnnxOfflineSpeakerDiarizationResult *result = calloc(1, sizeof(*result));
  result->segments = calloc(total_frames / 2 + 1, sizeof(*result->segments));
  double *pitch = calloc(total_frames / 2 + 1, sizeof(double));
  double *weight = calloc(total_frames / 2 + 1, sizeof(double));
  int32_t *cluster = calloc(total_frames / 2 + 1, sizeof(int32_t));
  int64_t start = -1, last = -1, crossings = 0, counted = 0;
  for (int64_t frame = 0; frame <= total_frames; frame++) {
    const float *at = samples + frame * FRAME_SAMPLES;
    int length = frame == total_frames ? 0
                 : (int)(n - frame * FRAME_SAMPLES < FRAME_SAMPLES ? n - frame * FRAME_SAMPLES
                                                                   : FRAME_SAMPLES);
    int is_voiced = IsVoiced(at, length);
    if (start >= 0 && (frame == total_frames || (!is_voiced && frame - last >= GAP_FRAMES))) {
      int32_t i = result->count++;
      result->segments[i].start = start * 0.02f;
      result->segments[i].end = (last + 1) * 0.02f;
      pitch[i] = log2((crossings + 1) * 16000.0 / (2.0 * counted));
      weight[i] = counted;
      cluster[i] = i;
      start = -1;
      if (callback != NULL && callback((int32_t)frame, (int32_t)total_frames, arg) != 0) break;
    }
    if (!is_voiced) continue;
    if (start < 0) start = frame, crossings = counted = 0;
    for (int k = 1; k < length; k++) crossings += (at[k - 1] < 0) != (at[k] < 0);
    counted += length;
    last = frame;
  }

  /* Clusters are named by their lowest stretch index; centroids are duration-weighted pitches. */
  int32_t clusters = result->count;
  while (clusters > 1) {
    int32_t best_a = -1, best_b = -1;
    double best = INFINITY;
    for (int32_t a = 0; a < result->count; a++) {
      if (cluster[a] != a) continue;
      for (int32_t b = a + 1; b < result->count; b++) {
        if (cluster[b] != b) continue;
        double distance = fabs(pitch[a] - pitch[b]);
        if (distance < best) best = distance, best_a = a, best_b = b;
      }
    }
    if (sd->num_clusters > 0 ? clusters <= sd->num_clusters : best >= sd->threshold) break;
    pitch[best_a] = (pitch[best_a] * weight[best_a] + pitch[best_b] * weight[best_b]) /
                    (weight[best_a] + weight[best_b]);
    weight[best_a] += weight[best_b];
    for (int32_t i = 0; i < result->count; i++)
      if (cluster[i] == best_b) cluster[i] = best_a;
    clusters--;
  }
  /* Speaker ids count from zero in order of first appearance. */
  for (int32_t i = 0, next = 0; i < result->count; i++) {
    if (cluster[i] == i) {
      for (int32_t j = i; j < result->count; j++)
        if (cluster[j] == i) result->segments[j].speaker = next;
      next++;
    }
  }
  free(pitch);
  free(weight);
  free(cluster);
  return result;
}

int32_t SherpaOnnxOfflineSpeakerDiarizationResultGetNumSegments(
    const SherpaOnnxOfflineSpeakerDiarizationResult *result) {
  return result->count;
}

static int CompareStart(const void *a, const void *b) {
  float x = ((const SherpaOnnxOfflineSpeakerDiarizationSegment *)a)->start;
  float y = ((const SherpaOnnxOfflineSpeakerDiarizationSegment *)b)->start;
  return (x > y) - (x < y);
}

const SherpaOnnxOfflineSpeakerDiarizationSegment *
SherpaOnnxOfflineSpeakerDiarizationResultSortByStartTime(
    const SherpaOnnxOfflineSpeakerDiarizationResult *result) {
  if (result->count == 0) return NULL;
  SherpaOnnxOfflineSpeakerDiarizationSegment *sorted =
      malloc(result->count * sizeof(*sorted));
  memcpy(sorted, result->segments, result->count * sizeof(*sorted));
  qsort(sorted, result->count, sizeof(*sorted), CompareStart);
  return sorted;
}

void SherpaOnnxOfflineSpeakerDiarizationDestroySegment(
    const SherpaOnnxOfflineSpeakerDiarizationSegment *segments) {
  free((void *)segments);
}

void SherpaOnnxOfflineSpeakerDiarizationDestroyResult(
    const SherpaOnnxOfflineSpeakerDiarizationResult *result) {
  if (result == NULL) return;
  free(result->segments);
  free((void *)result);
}

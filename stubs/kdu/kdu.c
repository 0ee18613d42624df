/* Replacement for the native JPEG 2000 codec library (kdu_x64.dll): the two entry points that
   J2KCodec calls, handing the work to OpenJPEG. Samples are pixel-interleaved, 1 byte wide up
   to 8 bits, 2 up to 16, else 4. */
#include <stdlib.h>
#include <string.h>
#include <openjpeg.h>

/* A fixed-capacity memory buffer that OpenJPEG reads from or writes to. */
typedef struct
{
    unsigned char *data;
    size_t capacity;
    size_t pos;
    size_t length;
} buffer_t;

static OPJ_SIZE_T buffer_read(void *dst, OPJ_SIZE_T n, void *user)
{
    buffer_t *b = user;
    if (b->pos >= b->length)
        return (OPJ_SIZE_T)-1;
    if (n > b->length - b->pos)
        n = b->length - b->pos;
    memcpy(dst, b->data + b->pos, n);
    b->pos += n;
    return n;
}

static OPJ_SIZE_T buffer_write(void *src, OPJ_SIZE_T n, void *user)
{
    buffer_t *b = user;
    if (n > b->capacity - b->pos)
        return (OPJ_SIZE_T)-1;
    memcpy(b->data + b->pos, src, n);
    b->pos += n;
    if (b->pos > b->length)
        b->length = b->pos;
    return n;
}

static OPJ_BOOL buffer_seek(OPJ_OFF_T offset, void *user)
{
    buffer_t *b = user;
    if (offset < 0 || (size_t)offset > b->capacity)
        return OPJ_FALSE;
    b->pos = (size_t)offset;
    return OPJ_TRUE;
}

static OPJ_OFF_T buffer_skip(OPJ_OFF_T n, void *user)
{
    buffer_t *b = user;
    return buffer_seek((OPJ_OFF_T)b->pos + n, user) ? n : -1;
}

static opj_stream_t *buffer_stream(buffer_t *b, OPJ_BOOL input)
{
    opj_stream_t *s = opj_stream_create(OPJ_J2K_STREAM_CHUNK_SIZE, input);
    opj_stream_set_user_data(s, b, NULL);
    opj_stream_set_user_data_length(s, b->length);
    opj_stream_set_read_function(s, buffer_read);
    opj_stream_set_write_function(s, buffer_write);
    opj_stream_set_seek_function(s, buffer_seek);
    opj_stream_set_skip_function(s, buffer_skip);
    return s;
}

static int sample_width(int precision)
{
    return precision <= 8 ? 1 : precision <= 16 ? 2 : 4;
}

static OPJ_INT32 get_sample(const unsigned char *data, size_t i, int width, int sign)
{
    if (width == 1)
        return sign ? ((const signed char *)data)[i] : data[i];
    if (width == 2)
        return sign ? ((const short *)data)[i] : ((const unsigned short *)data)[i];
    return ((const OPJ_INT32 *)data)[i];
}

static void put_sample(unsigned char *data, size_t i, int width, OPJ_INT32 v)
{
    if (width == 1)
        data[i] = (unsigned char)v;
    else if (width == 2)
        ((unsigned short *)data)[i] = (unsigned short)v;
    else
        ((OPJ_INT32 *)data)[i] = v;
}

int j2k_compress_frame(unsigned char *data, int rows, int columns, int samplesPerPixel, int precision,
    int sign, short quality, unsigned char **returnData, long long *returnDataLength, void *env)
{
    opj_cparameters_t params;
    opj_image_cmptparm_t comps[4];
    opj_image_t *image;
    opj_codec_t *codec;
    opj_stream_t *stream;
    buffer_t out = { *returnData, (size_t)*returnDataLength, 0, 0 };
    int width = sample_width(precision);
    int c, ok;
    size_t i, pixels = (size_t)rows * columns;

    if (samplesPerPixel < 1 || samplesPerPixel > 4 || quality < 1 || quality > 100)
        return 1;
    memset(comps, 0, sizeof(comps));
    for (c = 0; c < samplesPerPixel; c++)
    {
        comps[c].dx = comps[c].dy = 1;
        comps[c].w = columns;
        comps[c].h = rows;
        comps[c].prec = precision;
        comps[c].sgnd = sign;
    }
    image = opj_image_create(samplesPerPixel, comps, samplesPerPixel == 3 ? OPJ_CLRSPC_SRGB : OPJ_CLRSPC_GRAY);
    if (image == NULL)
        return 2;
    image->x1 = columns;
    image->y1 = rows;
    for (c = 0; c < samplesPerPixel; c++)
        for (i = 0; i < pixels; i++)
            image->comps[c].data[i] = get_sample(data, i * samplesPerPixel + c, width, sign);

    opj_set_default_encoder_parameters(&params);
    params.tcp_numlayers = 1;
    params.cp_disto_alloc = 1;
    params.irreversible = quality < 100;
    params.tcp_rates[0] = quality < 100 ? 100.0f / quality : 0;
    params.tcp_mct = samplesPerPixel == 3;
    /* Fewer resolution levels for small frames: each wavelet decomposition halves the sides. */
    while (params.numresolution > 1 && (1 << (params.numresolution - 1)) > (rows < columns ? rows : columns))
        params.numresolution--;

    codec = opj_create_compress(OPJ_CODEC_J2K);
    stream = buffer_stream(&out, OPJ_FALSE);
    ok = opj_setup_encoder(codec, &params, image)
        && opj_start_compress(codec, image, stream)
        && opj_encode(codec, stream)
        && opj_end_compress(codec, stream);
    opj_stream_destroy(stream);
    opj_destroy_codec(codec);
    opj_image_destroy(image);
    if (!ok)
        return 3;
    *returnDataLength = (long long)out.length;
    return 0;
}

int j2k_decompress_frame(unsigned char *data, long long dataLength, unsigned char **returnData,
    long long *returnDataLength, int *colorModel, int samplesPerPixel, int precision, int sign, void *env)
{
    opj_dparameters_t params;
    opj_image_t *image = NULL;
    opj_codec_t *codec;
    opj_stream_t *stream;
    buffer_t in = { data, (size_t)dataLength, 0, (size_t)dataLength };
    int width = sample_width(precision);
    int ok, status = 0;
    OPJ_UINT32 c, n;
    size_t i, pixels;

    opj_set_default_decoder_parameters(&params);
    codec = opj_create_decompress(OPJ_CODEC_J2K);
    stream = buffer_stream(&in, OPJ_TRUE);
    ok = opj_setup_decoder(codec, &params)
        && opj_read_header(stream, codec, &image)
        && opj_decode(codec, stream, image)
        && opj_end_decompress(codec, stream);
    opj_stream_destroy(stream);
    opj_destroy_codec(codec);
    if (!ok)
    {
        status = 1;
        goto done;
    }
    n = image->numcomps;
    pixels = (size_t)image->comps[0].w * image->comps[0].h;
    for (c = 0; c < n; c++)
        if ((size_t)image->comps[c].w * image->comps[c].h != pixels)
        {
            status = 2;
            goto done;
        }
    if (pixels * n * width > (size_t)*returnDataLength)
    {
        status = 3;
        goto done;
    }
    for (c = 0; c < n; c++)
        for (i = 0; i < pixels; i++)
            put_sample(*returnData, i * n + c, width, image->comps[c].data[i]);
    *returnDataLength = (long long)(pixels * n * width);
    *colorModel = image->color_space;
done:
    opj_image_destroy(image);
    return status;
}

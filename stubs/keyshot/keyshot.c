/* Stand-in for KeyShot's scene API wrapper (solidworks_sceneapi_wrapper.dll): KeyShot, a renderer,
 * is not rebuilt here. Every function that SceneApiWrapper.setup() resolves is exported with the
 * delegates' marshalling (cdecl; LPWStr is UTF-16; bool is a 4-byte int; StringBuilder is a char
 * buffer). Each call appends one readable line, its name and arguments, to KeyShot's scene: the
 * text file named by the environment variable KEYSHOT_SCENE, or between openFile and closeFile the
 * file given to openFile. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char exportPath[4096];
static int lastInstanceId = 0;

/* UTF-16 to UTF-8 in one of a few rotating buffers, so one line may hold several strings */
static const char *u8(const uint16_t *s)
{
    static char buffers[4][4096];
    static int next = 0;
    char *out = buffers[next++ % 4];
    size_t n = 0;
    while (s && *s && n < sizeof(buffers[0]) - 4) {
        uint32_t c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return out;
}

static const char *scenePath(void)
{
    return exportPath[0] ? exportPath : getenv("KEYSHOT_SCENE");
}

static void line(const char *format, ...)
{
    const char *path = scenePath();
    FILE *f = path ? fopen(path, "a") : NULL;
    if (!f) return;
    va_list args;
    va_start(args, format);
    vfprintf(f, format, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

static void matrixLine(const char *name, int ms, const double *m, int withTime)
{
    char text[1024];
    int n = withTime ? snprintf(text, sizeof text, "%s %d", name, ms) : snprintf(text, sizeof text, "%s", name);
    for (int i = 0; i < 16; i++) n += snprintf(text + n, sizeof text - n, " %g", m[i]);
    line("%s", text);
}

/* KeyShot holds a model of that name when its scene holds that model's group */
int probeKeyShot(const uint16_t *name, int update, int *hadModel)
{
    const char *path = getenv("KEYSHOT_SCENE");
    char wanted[4200], text[4200];
    snprintf(wanted, sizeof wanted, "beginGroup \"%s\"\n", u8(name));
    *hadModel = 0;
    FILE *f = path ? fopen(path, "r") : NULL;
    while (f && !*hadModel && fgets(text, sizeof text, f)) *hadModel = strcmp(text, wanted) == 0;
    if (f) fclose(f);
    line("probeKeyShot \"%s\" %d %d", u8(name), update, *hadModel);
    return 0;
}

int connectToKeyshot(const uint16_t *name, char *str, int len, int upVector, float meterScale, int update,
                     const uint16_t *activeCameraName, int id, const char *currentVersion)
{
    if (!getenv("KEYSHOT_SCENE")) {
        snprintf(str, len, "KeyShot could not be found (KEYSHOT_SCENE is not set).");
        return -3; /* luxERROR_KEYSHOT_EXECUTABLE_NOT_FOUND */
    }
    exportPath[0] = 0;
    line("connect \"%s\" %d %g %d \"%s\" %d %s", u8(name), upVector, meterScale, update, u8(activeCameraName), id, currentVersion);
    return 0;
}

void disconnect(void) { line("disconnect"); }

int openFile(const uint16_t *file, const uint16_t *name, int upVector, float meterScale, const uint16_t *activeCamName, int id)
{
    snprintf(exportPath, sizeof exportPath, "%s", u8(file));
    FILE *f = fopen(exportPath, "w");
    if (!f) { exportPath[0] = 0; return -1; }
    fclose(f);
    line("openFile \"%s\" %d %g \"%s\" %d", u8(name), upVector, meterScale, u8(activeCamName), id);
    return 0;
}

void closeFile(void) { line("closeFile"); exportPath[0] = 0; }

void beginTriangleObject(const uint16_t *name) { line("beginTriangleObject \"%s\"", u8(name)); }
void endTriangleObject(int *instanceId, int define) { *instanceId = ++lastInstanceId; line("endTriangleObject %d %d", *instanceId, define); }
void addTriangle(int i0, int i1, int i2) { line("addTriangle %d %d %d", i0, i1, i2); }
void addVertex(float v0, float v1, float v2) { line("addVertex %g %g %g", v0, v1, v2); }
void addNormal(float n0, float n1, float n2) { line("addNormal %g %g %g", n0, n1, n2); }
void addUV(float uv0, float uv1) { line("addUV %g %g", uv0, uv1); }

void beginNURBSObject(const uint16_t *name) { line("beginNURBSObject \"%s\"", u8(name)); }
void endNURBSObject(int *instanceId, int define) { *instanceId = ++lastInstanceId; line("endNURBSObject %d %d", *instanceId, define); }
void setKnotDomain(double umin, double umax, double vmin, double vmax) { line("setKnotDomain %g %g %g %g", umin, umax, vmin, vmax); }
void setOrderUV(int uOrder, int vOrder) { line("setOrderUV %d %d", uOrder, vOrder); }
void addUKnot(double knot) { line("addUKnot %g", knot); }
void addVKnot(double knot) { line("addVKnot %g", knot); }
void addControlPoint(double x, double y, double z, double w) { line("addControlPoint %g %g %g %g", x, y, z, w); }
void beginTrim(void) { line("beginTrim"); }
void endTrim(void) { line("endTrim"); }
void addTrimCurve(int nedges, int isInside) { line("addTrimCurve %d %d", nedges, isInside); }
void setTrimDomain(double min, double max) { line("setTrimDomain %g %g", min, max); }
void setTrimOrder(int n) { line("setTrimOrder %d", n); }
void addTrimNumKnots(int numKnots) { line("addTrimNumKnots %d", numKnots); }
void addTrimKnot(double knot) { line("addTrimKnot %g", knot); }
void addTrimControlPoint(double u, double v, double w) { line("addTrimControlPoint %g %g %g", u, v, w); }

void beginInstanceObject(const uint16_t *name) { line("beginInstanceObject \"%s\"", u8(name)); }
void endInstanceObject(void) { line("endInstanceObject"); }
void setInstanceId(int instanceId) { line("setInstanceId %d", instanceId); }
void beginGroup(const uint16_t *name) { line("beginGroup \"%s\"", u8(name)); }
void endGroup(void) { line("endGroup"); }
void setFlags(int flags) { line("setFlags %d", flags); }
void setFolder(const uint16_t *folder) { line("setFolder \"%s\"", u8(folder)); }
void beginAnimation(const uint16_t *name, float startTime, float duration, int interpolate)
{
    line("beginAnimation \"%s\" %g %g %d", u8(name), startTime, duration, interpolate);
}
void endAnimation(void) { line("endAnimation"); }
void addFrame(int ms, const double *transform) { matrixLine("addFrame", ms, transform, 1); }
void transform(const double *transform) { matrixLine("transform", 0, transform, 0); }

void setEmissive(int id, const uint16_t *name) { line("setEmissive %d \"%s\"", id, u8(name)); }
void setMetal(int id, const uint16_t *name, float r, float g, float b) { line("setMetal %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
void setPlastic(int id, const uint16_t *name, float r, float g, float b) { line("setPlastic %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
void setGlass(int id, const uint16_t *name, float r, float g, float b) { line("setGlass %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
void setDiffuse(int id, const uint16_t *name, float r, float g, float b) { line("setDiffuse %d \"%s\" %g %g %g", id, u8(name), r, g, b); }
void setGeneric(int id, const uint16_t *name, const uint16_t *texturePath, int blend, const uint16_t *bumpPath, float r, float g, float b)
{
    line("setGeneric %d \"%s\" \"%s\" %d \"%s\" %g %g %g", id, u8(name), u8(texturePath), blend, u8(bumpPath), r, g, b);
}
void setMaterial(int id) { line("setMaterial %d", id); }

void beginCamera(const uint16_t *name) { line("beginCamera \"%s\"", u8(name)); }
void endCamera(void) { line("endCamera"); }
void setCamera(float eyeX, float eyeY, float eyeZ, float dirX, float dirY, float dirZ,
               float upX, float upY, float upZ, int ortho, float fov)
{
    line("setCamera %g %g %g %g %g %g %g %g %g %d %g", eyeX, eyeY, eyeZ, dirX, dirY, dirZ, upX, upY, upZ, ortho, fov);
}
void addPointLight(const uint16_t *name, float intensity, const float *rgb)
{
    line("addPointLight \"%s\" %g %g %g %g", u8(name), intensity, rgb[0], rgb[1], rgb[2]);
}
void addIesLight(const uint16_t *name, const uint16_t *ies) { line("addIesLight \"%s\" \"%s\"", u8(name), u8(ies)); }
void addLineLight(const uint16_t *name, float intensity, float length, float width)
{
    line("addLineLight \"%s\" %g %g %g", u8(name), intensity, length, width);
}
void setProgress(const uint16_t *message, float progress) { line("setProgress \"%s\" %g", u8(message), progress); }
void getVersion(char *str, int len) { snprintf(str, len, "KeyShot stand-in"); }

// Native acceleration library of SpatialAnalysisDynamo.
//
// The project's own code: it once ran its kernels on a GPU, here it computes the same results on
// the CPU. Mono loads it as libacceleration.so for [DllImport("acceleration.dll")]. The entry points
// match the C# declarations (VisibilityGraphSimple.cs, AccessibilityGraph.cs, GPU.cs) under Mono's
// default marshalling:
//  - SharedPoint[] / SharedLine[] arrive as pointers to packed floats (12 / 24 bytes a record);
//  - `out T[]` with SizeParamIndex arrives as T** and is filled with a malloc'ed block, which Mono
//    copies into a managed array (Mono 6.8 does not free the block afterwards; a caller declaring
//    `out IntPtr` instead copies with Marshal.Copy and frees with Marshal.FreeHGlobal = free);
//  - StringBuilder(256) arrives as a char buffer; at most 255 characters plus NUL are written;
//  - strings arrive as const char*.
// Failures write a text containing "ERROR" into the log; the out arrays are then empty (size 0),
// never null pointers. No C++ exception leaves an entry point.
// Units: coordinates in feet (as the Revit side); isovist properties in m, m², m³ and degrees,
// with the code's factor 0.3048.

#include <algorithm>
#include <cmath>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <limits>
#include <locale>
#include <sstream>
#include <string>
#include <vector>

#define ACC_EXPORT extern "C" __attribute__((visibility("default")))

struct SharedPoint { float x, y, z; };
struct SharedLine { SharedPoint s, e; };
static_assert(sizeof(SharedPoint) == 12, "SharedPoint must match the C# struct");
static_assert(sizeof(SharedLine) == 24, "SharedLine must match the C# struct");

namespace {

const double FT_TO_M = 0.3048;
const double PI = 3.14159265358979323846;
const double DEG = PI / 180.0;
const float INF = std::numeric_limits<float>::infinity();
const double SEG_EPS = 1e-6;     // a blocker must lie strictly inside the segment: EPS < t < 1-EPS
const double RAY_EPS = 1e-6;     // ray hits closer than this (ft) to the eye are ignored
const float LINK_TOL = 0.01f;    // ft of slack on the accessibility link size, as AccessibilityGraphSimple has
const float EQUAL_TOL = 1e-3f;   // ft: path lengths this close count as equal (turn check)
const double SHARED_END = 0.01;  // ft: obstacle lines whose ends are this close are connected

// ---------------------------------------------------------------- small helpers

struct V3 {
    double x = 0, y = 0, z = 0;
    V3() = default;
    V3(double x_, double y_, double z_) : x(x_), y(y_), z(z_) {}
    V3(const SharedPoint& p) : x(p.x), y(p.y), z(p.z) {}
    V3 operator+(const V3& o) const { return {x + o.x, y + o.y, z + o.z}; }
    V3 operator-(const V3& o) const { return {x - o.x, y - o.y, z - o.z}; }
    V3 operator*(double s) const { return {x * s, y * s, z * s}; }
    double operator[](int i) const { return i == 0 ? x : i == 1 ? y : z; }
};
double dot(const V3& a, const V3& b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
V3 cross(const V3& a, const V3& b) { return {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; }
double len(const V3& a) { return std::sqrt(dot(a, a)); }
SharedPoint toShared(const V3& v) { return {(float)v.x, (float)v.y, (float)v.z}; }

// Writes msg into the caller's 256-char log buffer and, when logPath is set, appends it there.
void writeLog(char* log, const char* logPath, const std::string& msg) {
    if (log) {
        size_t n = std::min<size_t>(msg.size(), 255);
        std::memcpy(log, msg.data(), n);
        log[n] = '\0';
    }
    if (logPath && *logPath) {
        if (FILE* f = std::fopen(logPath, "a")) { std::fprintf(f, "%s\n", msg.c_str()); std::fclose(f); }
    }
}

// malloc'ed copy of a vector (at least one element). Out pointers are never left null: Mono's
// marshaller reads `size` elements from them even after a failure.
template <class T> T* toMalloc(const std::vector<T>& v) {
    T* p = (T*)std::calloc(std::max<size_t>(1, v.size()), sizeof(T));
    if (p && !v.empty()) std::memcpy(p, v.data(), v.size() * sizeof(T));
    return p;
}

// Runs body (which returns an error text, empty on success) so that no C++ exception reaches Mono.
template <class F> std::string guarded(const char* who, F body) {
    std::string err;
    try { err = body(); }
    catch (const std::bad_alloc&) { err = "out of memory"; }
    catch (const std::exception& e) { err = e.what(); }
    catch (...) { err = "unexpected failure"; }
    return err.empty() ? err : std::string("ERROR: ") + who + ": " + err;
}

// ---------------------------------------------------------------- scene: OBJ file and BVH

struct Tri { V3 v0, e1, e2; };

// Reads the `v x y z` and `f i j k` (1-based triangle) lines that Geometry.CreateSceneObjFile
// writes. Returns an error text when the file is unusable, else "".
std::string loadObj(const char* path, std::vector<Tri>& tris) {
    if (!path || !*path) return "no scene OBJ file given";
    std::ifstream in(path);
    if (!in) return std::string("cannot open scene OBJ file ") + path;
    std::vector<V3> verts;
    std::string line;
    int lineNo = 0;
    while (std::getline(in, line)) {
        ++lineNo;
        std::istringstream ls(line);
        ls.imbue(std::locale::classic());
        std::string tag;
        if (!(ls >> tag)) continue;
        if (tag == "v") {
            V3 v;
            if (!(ls >> v.x >> v.y >> v.z)) return "bad vertex in OBJ line " + std::to_string(lineNo);
            verts.push_back(v);
        } else if (tag == "f") {
            size_t i, j, k;
            if (!(ls >> i >> j >> k)) return "bad face in OBJ line " + std::to_string(lineNo);
            const V3& a = verts[i - 1];
            tris.push_back({a, verts[j - 1] - a, verts[k - 1] - a});
        }
    }
    if (in.bad()) return std::string("cannot read scene OBJ file ") + path;
    return "";
}

// Möller–Trumbore; t is in units of d. Edges and vertices of the triangle count as inside.
bool hitTri(const Tri& T, const V3& o, const V3& d, double& t) {
    V3 p = cross(d, T.e2);
    double det = dot(T.e1, p);
    if (std::fabs(det) <= 1e-12 * len(d) * len(T.e1) * len(T.e2)) return false;  // parallel to the plane
    double inv = 1.0 / det;
    V3 s = o - T.v0;
    double u = dot(s, p) * inv;
    if (u < 0 || u > 1) return false;
    V3 q = cross(s, T.e1);
    double v = dot(d, q) * inv;
    if (v < 0 || u + v > 1) return false;
    t = dot(T.e2, q) * inv;
    return true;
}

// Bounding volume hierarchy over the scene triangles (median split on the longest axis).
class Scene {
    struct Node { double lo[3], hi[3]; int first, count, right; };  // leaf when count > 0
    std::vector<Tri> tris;
    std::vector<Node> nodes;

    static void bounds(const Tri& t, double lo[3], double hi[3]) {
        V3 p[3] = {t.v0, t.v0 + t.e1, t.v0 + t.e2};
        for (int a = 0; a < 3; ++a) {
            lo[a] = std::min({p[0][a], p[1][a], p[2][a]});
            hi[a] = std::max({p[0][a], p[1][a], p[2][a]});
        }
    }
    int build(int first, int count) {
        int id = (int)nodes.size();
        nodes.push_back({});
        Node n;
        for (int a = 0; a < 3; ++a) { n.lo[a] = 1e300; n.hi[a] = -1e300; }
        for (int i = first; i < first + count; ++i) {
            double lo[3], hi[3];
            bounds(tris[i], lo, hi);
            for (int a = 0; a < 3; ++a) { n.lo[a] = std::min(n.lo[a], lo[a]); n.hi[a] = std::max(n.hi[a], hi[a]); }
        }
        n.first = first; n.count = count; n.right = -1;
        if (count > 4) {
            int ax = 0;
            for (int a = 1; a < 3; ++a) if (n.hi[a] - n.lo[a] > n.hi[ax] - n.lo[ax]) ax = a;
            auto mid = tris.begin() + first + count / 2;
            std::nth_element(tris.begin() + first, mid, tris.begin() + first + count, [ax](const Tri& A, const Tri& B) {
                return A.v0[ax] + (A.e1[ax] + A.e2[ax]) / 3 < B.v0[ax] + (B.e1[ax] + B.e2[ax]) / 3;
            });
            n.count = 0;
            build(first, count / 2);                    // left child is id + 1
            n.right = build(first + count / 2, count - count / 2);
        }
        nodes[id] = n;
        return id;
    }
    // Does o + t*d, tmin <= t <= tmax, touch the box?
    static bool hitBox(const Node& n, const V3& o, const V3& d, double tmin, double tmax) {
        for (int a = 0; a < 3; ++a) {
            double lo = n.lo[a] - 1e-9, hi = n.hi[a] + 1e-9;
            if (d[a] == 0) { if (o[a] < lo || o[a] > hi) return false; continue; }
            double t0 = (lo - o[a]) / d[a], t1 = (hi - o[a]) / d[a];
            if (t0 > t1) std::swap(t0, t1);
            tmin = std::max(tmin, t0); tmax = std::min(tmax, t1);
            if (tmin > tmax) return false;
        }
        return true;
    }

public:
    explicit Scene(std::vector<Tri> t) : tris(std::move(t)) {
        if (!tris.empty()) build(0, (int)tris.size());
    }
    size_t size() const { return tris.size(); }
    // Nearest t in (tmin, tmax) of a triangle hit, or +inf. With anyHit it stops at the first one.
    double intersect(const V3& o, const V3& d, double tmin, double tmax, bool anyHit) const {
        double best = std::numeric_limits<double>::infinity();
        if (nodes.empty()) return best;
        int stack[128], sp = 0;
        stack[sp++] = 0;
        while (sp) {
            const Node& n = nodes[stack[--sp]];
            if (!hitBox(n, o, d, tmin, std::min(tmax, best))) continue;
            if (n.count > 0) {
                for (int i = n.first; i < n.first + n.count; ++i) {
                    double t;
                    if (hitTri(tris[i], o, d, t) && t > tmin && t < tmax && t < best) {
                        best = t;
                        if (anyHit) return best;
                    }
                }
            } else {
                stack[sp++] = n.right;
                stack[sp++] = (int)(&n - nodes.data()) + 1;
            }
        }
        return best;
    }
    // Is the open segment a-b crossed by a scene triangle?
    bool blocked(const V3& a, const V3& b) const {
        return intersect(a, b - a, SEG_EPS, 1 - SEG_EPS, true) < 1;
    }
};

// ---------------------------------------------------------------- graphs

// Direct links: hits = dist = link length (ft) or +inf. Pair (i, j) is linked when its length is
// within linkSize (+slack; linkSize <= 0: no limit) and the segment between the
// points lifted by `lift` crosses no triangle. Every point is linked to itself (length 0), as the
// C# CPU builders do.
void buildLinks(const SharedPoint* vp, int n, double lift, double linkSize, float slack, const Scene& scene,
                std::vector<float>& hits, std::vector<float>& dist) {
    bool limit = linkSize > 0;
    hits.assign((size_t)n * n, INF);
    dist.assign((size_t)n * n, INF);
    #pragma omp parallel for schedule(dynamic, 8)
    for (int i = 0; i < n; ++i) {
        V3 a(vp[i]);
        for (int j = i; j < n; ++j) {
            V3 b(vp[j]);
            float d = (float)len(b - a);
            if (limit && d > linkSize + slack) continue;
            if (j != i && scene.blocked(a + V3(0, 0, lift), b + V3(0, 0, lift))) continue;
            dist[(size_t)i * n + j] = dist[(size_t)j * n + i] = d;
        }
    }
    hits = dist;
}

// Floyd–Warshall over dist with predecessor matrix parent (row = source, starts as the row index).
// With turns: a path through k that is as long as the current one (within EQUAL_TOL) and has fewer
// turns (links) replaces it. Rows are independent for a fixed k (row k and column k never change
// during step k, as dist[k][k] = 0), so they run in parallel.
void floydWarshall(int n, std::vector<float>& dist, std::vector<int>& parent, std::vector<float>* turns) {
    parent.resize((size_t)n * n);
    for (int i = 0; i < n; ++i) std::fill(parent.begin() + (size_t)i * n, parent.begin() + (size_t)(i + 1) * n, i);
    for (int k = 0; k < n; ++k) {
        const float* dk = &dist[(size_t)k * n];
        const int* pk = &parent[(size_t)k * n];
        const float* tk = turns ? &(*turns)[(size_t)k * n] : nullptr;
        #pragma omp parallel for schedule(static)
        for (int i = 0; i < n; ++i) {
            float dik = dist[(size_t)i * n + k];
            if (std::isinf(dik) || i == k) continue;
            float* di = &dist[(size_t)i * n];
            int* pi = &parent[(size_t)i * n];
            float* ti = turns ? &(*turns)[(size_t)i * n] : nullptr;
            if (!turns) {
                for (int j = 0; j < n; ++j) {  // +inf entries never win: inf < x is false
                    float nd = dik + dk[j];
                    if (nd < di[j]) { di[j] = nd; pi[j] = pk[j]; }
                }
                continue;
            }
            float tik = ti[k];
            for (int j = 0; j < n; ++j) {  // with +inf, nd - di[j] is inf or NaN: never taken
                float nd = dik + dk[j], nt = tik + tk[j];
                if (nd < di[j] - EQUAL_TOL || (std::fabs(nd - di[j]) <= EQUAL_TOL && nt < ti[j])) {
                    di[j] = nd; ti[j] = nt; pi[j] = pk[j];
                }
            }
        }
    }
}

// ---------------------------------------------------------------- isovists

// Horizontal angle (degrees, CCW from +X) and tilt (degrees above horizontal) of a view direction.
void viewAngles(const SharedPoint* vd, int i, double& azimuth, double& tilt) {
    azimuth = 90; tilt = 0;  // default view direction (0, 1, 0)
    if (!vd) return;
    double h = std::hypot((double)vd[i].x, (double)vd[i].y);
    if (h > 1e-12) azimuth = std::atan2((double)vd[i].y, (double)vd[i].x) / DEG;
    if (h > 1e-12 || vd[i].z != 0) tilt = std::atan2((double)vd[i].z, h) / DEG;
}

double cross2(double ax, double ay, double bx, double by) { return ax * by - ay * bx; }

struct P2 { double x, y; };

double hullArea(std::vector<P2> p) {
    if (p.size() < 3) return 0;
    std::sort(p.begin(), p.end(), [](const P2& a, const P2& b) { return a.x < b.x || (a.x == b.x && a.y < b.y); });
    std::vector<P2> h(2 * p.size());
    size_t k = 0;
    auto turn = [](const P2& o, const P2& a, const P2& b) { return cross2(a.x - o.x, a.y - o.y, b.x - o.x, b.y - o.y); };
    for (size_t i = 0; i < p.size(); ++i) { while (k >= 2 && turn(h[k - 2], h[k - 1], p[i]) <= 0) --k; h[k++] = p[i]; }
    for (size_t i = p.size() - 1, t = k + 1; i-- > 0;) { while (k >= t && turn(h[k - 2], h[k - 1], p[i]) <= 0) --k; h[k++] = p[i]; }
    double a = 0;
    for (size_t i = 0; i + 1 < k; ++i) a += cross2(h[i].x, h[i].y, h[i + 1].x, h[i + 1].y);
    return std::fabs(a) / 2;
}

const int ISOVIST2D_PROPS = 17;

// The 17 properties of one 2D isovist (see DESIGN.md, "Isovist rays and measures").
// hit: ray end points (ft), r: ray lengths (ft), line: obstacle line hit by each ray or -1.
void isovist2DProperties(const P2& eye, const std::vector<P2>& hit, const std::vector<double>& r,
                         const std::vector<int>& line, bool full, const SharedLine* obst, float* out) {
    const double M = FT_TO_M, M2 = M * M;
    int nr = (int)hit.size();
    int nh = full ? nr - 1 : nr;  // polygon vertices coming from rays (360°: the repeated last dropped)
    if (nh < 0) nh = 0;
    std::vector<P2> poly(hit.begin(), hit.begin() + nh);
    if (!full) poly.push_back(eye);
    int m = (int)poly.size();

    // Edges between consecutive ray end points: ray pairs (k, k+1); 360° also closes (nh-1, 0).
    std::vector<std::pair<int, int>> rayEdges;
    for (int k = 0; k + 1 < nh; ++k) rayEdges.push_back({k, k + 1});
    if (full && nh >= 2) rayEdges.push_back({nh - 1, 0});

    double perimeter = 0, area2 = 0, cx = 0, cy = 0;
    for (int k = 0; k < m; ++k) {
        const P2& a = poly[k];
        const P2& b = poly[(k + 1) % m];
        perimeter += std::hypot(b.x - a.x, b.y - a.y);
        double c = cross2(a.x, a.y, b.x, b.y);
        area2 += c;
        cx += (a.x + b.x) * c;
        cy += (a.y + b.y) * c;
    }
    double areaFt = std::fabs(area2) / 2;
    double area = areaFt * M2;
    double per = perimeter * M;

    auto sharesEnd = [obst](int a, int b) {
        const SharedPoint* pa[2] = {&obst[a].s, &obst[a].e};
        const SharedPoint* pb[2] = {&obst[b].s, &obst[b].e};
        for (auto x : pa) for (auto y : pb)
            if (std::hypot((double)x->x - y->x, (double)x->y - y->y) <= SHARED_END) return true;
        return false;
    };
    double weighted = 0, real = 0, occl = 0;
    int occlCount = 0;
    for (auto& e : rayEdges) {
        const P2& a = hit[e.first];
        const P2& b = hit[e.second];
        double triArea = std::fabs(cross2(a.x - eye.x, a.y - eye.y, b.x - eye.x, b.y - eye.y)) / 2 * M2;
        double gx = (eye.x + a.x + b.x) / 3 - eye.x, gy = (eye.y + a.y + b.y) / 3 - eye.y;
        weighted += triArea * std::hypot(gx, gy) * M;
        double l = std::hypot(b.x - a.x, b.y - a.y) * M;
        int la = line[e.first], lb = line[e.second];
        if (la >= 0 && lb >= 0 && (la == lb || sharesEnd(la, lb))) real += l;
        else { occl += l; ++occlCount; }
    }

    double hull = hullArea(poly) * M2;
    double mean = 0, var = 0, m3 = 0, rmin = 0, rmax = 0;
    if (nh > 0) {
        rmin = rmax = r[0] * M;
        for (int k = 0; k < nh; ++k) { double v = r[k] * M; mean += v; rmin = std::min(rmin, v); rmax = std::max(rmax, v); }
        mean /= nh;
        for (int k = 0; k < nh; ++k) { double dv = r[k] * M - mean; var += dv * dv; m3 += dv * dv * dv; }
        var /= nh; m3 /= nh;
    }
    double sd = std::sqrt(var);
    double skew = sd > 1e-12 ? m3 / (sd * sd * sd) : 0;

    double turning = 0;
    for (int k = 0; k < m && m >= 3; ++k) {
        const P2& a = poly[(k + m - 1) % m];
        const P2& b = poly[k];
        const P2& c = poly[(k + 1) % m];
        double ux = b.x - a.x, uy = b.y - a.y, vx = c.x - b.x, vy = c.y - b.y;
        turning += std::fabs(std::atan2(cross2(ux, uy, vx, vy), ux * vx + uy * vy)) / DEG;
    }
    double angularity = m >= 3 ? turning / m : 0;

    P2 cen = eye;
    if (std::fabs(area2) > 1e-12) cen = {cx / (3 * area2), cy / (3 * area2)};
    else if (m > 0) {
        cen = {0, 0};
        for (auto& p : poly) { cen.x += p.x / m; cen.y += p.y / m; }
    }
    double dx = cen.x - eye.x, dy = cen.y - eye.y;
    double drift = std::hypot(dx, dy) * M;
    double driftAngle = drift > 1e-12 ? std::atan2(dy, dx) / DEG : 0;
    if (driftAngle < 0) driftAngle += 360;
    if ((float)driftAngle >= 360.0f) driftAngle = 0;  // the float result stays in [0, 360)

    double v[ISOVIST2D_PROPS] = {
        per,                                               // 0 Perimeter, m
        area,                                              // 1 Area, m²
        area > 0 ? weighted / area : 0,                    // 2 AreaDistWeigth, m
        per > 0 ? 4 * PI * area / (per * per) : 0,         // 3 Compactness
        area > 0 ? per * per / (4 * PI * area) : 0,        // 4 Circularity
        hull > 0 ? (hull - area) / hull : 0,               // 5 ConvexDeficiency
        real,                                              // 6 RealSurfacePerimeter, m
        occl,                                              // 7 Occlusivity, m
        (double)occlCount,                                 // 8 OcclusionCount
        sd,                                                // 9 StandardDeviation, m
        skew,                                              // 10 Skewness
        rmin, rmax, mean,                                  // 11-13 Min/Max/MeanRadialLength, m
        angularity,                                        // 14 Angularity, degrees
        drift,                                             // 15 DriftMagnitude, m
        driftAngle,                                        // 16 DriftAngle, degrees in [0, 360)
    };
    for (int k = 0; k < ISOVIST2D_PROPS; ++k) out[k] = (float)v[k];
}

// Number of rays of one fan.
int rayCount(double angle, double precision) {
    return (int)(angle / precision) + 1;
}

}  // namespace

// ================================================================== exported entry points
// Every entry point fills its out arrays with malloc'ed blocks (never null; empty and size 0 after a
// failure, except the measures, whose size is an input: there n zeros) and writes a status text,
// containing "ERROR" on failure, into log.

// Visibility graph (declaration of VisibilityGraphSimple.cs, 12 parameters). Points are lifted by vh
// for the sight test; ls > 0 limits the link length (ls <= 0: no limit).
// hits: 1 linked / +inf; dist: shortest path length (ft); turns: links on that path; parent:
// predecessor of column j on the path from row i (starts as i). All N*N, row-major, row = source.
ACC_EXPORT void CalculateVisibilityGraph(const SharedPoint* vp, int size, double vh, double ls, const char* path,
                                         float** hits, float** dist, float** turns, int** parent,
                                         int* matrixSize, char* log, const char* logPath) {
    std::vector<float> h, d, t;
    std::vector<int> p;
    size_t triangles = 0;
    std::string err = guarded("CalculateVisibilityGraph", [&]() -> std::string {
        std::vector<Tri> tris;
        std::string e = loadObj(path, tris);
        if (!e.empty()) return e;
        Scene scene(std::move(tris));
        triangles = scene.size();
        buildLinks(vp, size, vh, ls, 0, scene, h, d);
        for (auto& x : h) if (!std::isinf(x)) x = 1;
        t = h;
        floydWarshall(size, d, p, &t);
        return "";
    });
    if (!err.empty()) { h.clear(); d.clear(); t.clear(); p.clear(); }
    *hits = toMalloc(h); *dist = toMalloc(d); *turns = toMalloc(t); *parent = toMalloc(p);
    *matrixSize = (int)h.size();
    writeLog(log, logPath, !err.empty() ? err : "CalculateVisibilityGraph: " + std::to_string(size) + " points, " +
                                                     std::to_string(triangles) + " triangles");
}

// Accessibility graph (AccessibilityGraph.cs / GPU.cs). Link when length <= LinkSize + LINK_TOL and the
// segment between the points as given is free. hits: link length (ft) or +inf; dist: shortest
// path length (ft) or +inf; parent as in the visibility graph. N*N, row-major, row = source.
ACC_EXPORT void CalculateAccessibilityGraph(const SharedPoint* vp, int size, double LinkSize, const char* path,
                                            float** hits, float** dist, int** parent, int* matrixSize,
                                            char* log, const char* logPath) {
    std::vector<float> h, d;
    std::vector<int> p;
    size_t triangles = 0;
    std::string err = guarded("CalculateAccessibilityGraph", [&]() -> std::string {
        std::vector<Tri> tris;
        std::string e = loadObj(path, tris);
        if (!e.empty()) return e;
        Scene scene(std::move(tris));
        triangles = scene.size();
        buildLinks(vp, size, 0, LinkSize, LINK_TOL, scene, h, d);
        floydWarshall(size, d, p, nullptr);
        return "";
    });
    if (!err.empty()) { h.clear(); d.clear(); p.clear(); }
    *hits = toMalloc(h); *dist = toMalloc(d); *parent = toMalloc(p);
    *matrixSize = (int)h.size();
    writeLog(log, logPath, !err.empty() ? err : "CalculateAccessibilityGraph: " + std::to_string(size) + " points, " +
                                                     std::to_string(triangles) + " triangles");
}

// 2D isovists against the obstacle lines (their x, y; path is not read). Eye = (vp.x, vp.y) at
// z = ViewHeight. Rays: (int)(angle/precision)+1 per vantage point, angle a_k = azimuth - angle/2 +
// k*precision (CCW). hits: ray end points (ft, z = ViewHeight), vantage-major; props: 17 floats
// per vantage point, vantage-major.
ACC_EXPORT void CalculateIsovist2D(const SharedPoint* vp, const SharedPoint* vd, int sizevd, const SharedLine* obst,
                                   int sizeobst, double ViewHeight, double ViewRange, double HorizontalViewAngle,
                                   double HorizontalPrecision, const char* path, SharedPoint** hits, float** props,
                                   int* hitsSize, int* propsSize, char* log, const char* logPath) {
    (void)path;
    std::vector<SharedPoint> outHits;
    std::vector<float> outProps;
    int nr = rayCount(HorizontalViewAngle, HorizontalPrecision);
    std::string err = guarded("CalculateIsovist2D", [&]() -> std::string {
        bool full = std::fabs(HorizontalViewAngle - 360) < 1e-9;
        outHits.resize((size_t)sizevd * nr);
        outProps.resize((size_t)sizevd * ISOVIST2D_PROPS);
        #pragma omp parallel for schedule(dynamic, 4)
        for (int i = 0; i < sizevd; ++i) {
            P2 eye{vp[i].x, vp[i].y};
            double azimuth, tilt;
            viewAngles(vd, i, azimuth, tilt);
            std::vector<P2> hit(nr);
            std::vector<double> r(nr);
            std::vector<int> line(nr);
            for (int k = 0; k < nr; ++k) {
                double a = (azimuth - HorizontalViewAngle / 2 + k * HorizontalPrecision) * DEG;
                double dx = std::cos(a), dy = std::sin(a);
                double best = ViewRange;
                int bestLine = -1;
                for (int s = 0; s < sizeobst; ++s) {
                    double px = obst[s].s.x, py = obst[s].s.y;
                    double ex = obst[s].e.x - px, ey = obst[s].e.y - py;
                    double den = cross2(dx, dy, ex, ey);
                    if (std::fabs(den) <= 1e-12 * std::hypot(ex, ey)) continue;  // parallel, or a point
                    double wx = px - eye.x, wy = py - eye.y;
                    double t = cross2(wx, wy, ex, ey) / den;  // along the ray, ft
                    double u = cross2(wx, wy, dx, dy) / den;  // along the line, 0..1
                    if (t > RAY_EPS && u >= -1e-9 && u <= 1 + 1e-9 && t <= best) {
                        if (t < best || bestLine < 0) bestLine = s;
                        best = t;
                    }
                }
                hit[k] = {eye.x + dx * best, eye.y + dy * best};
                r[k] = best;
                line[k] = bestLine;
                outHits[(size_t)i * nr + k] = {(float)hit[k].x, (float)hit[k].y, (float)ViewHeight};
            }
            isovist2DProperties(eye, hit, r, line, full, obst, &outProps[(size_t)i * ISOVIST2D_PROPS]);
        }
        return "";
    });
    if (!err.empty()) { outHits.clear(); outProps.clear(); }
    *hits = toMalloc(outHits); *props = toMalloc(outProps);
    *hitsSize = (int)outHits.size(); *propsSize = (int)outProps.size();
    writeLog(log, logPath, !err.empty() ? err : "CalculateIsovist2D: " + std::to_string(sizevd) + " vantage points, " +
                                                     std::to_string(nr) + " rays each, " + std::to_string(sizeobst) + " lines");
}

// 3D isovists against the scene triangles of the OBJ file at path. Eye = vp + (0, 0, ViewHeight).
// For each horizontal angle (as 2D) the vertical angles e_m = tilt - vAngle/2 + m*vPrecision, tilt
// taken from the view direction's z. hits: ray end points (ft), vantage-major, horizontal-major
// within a vantage point (index h*nV + m); props: one float per vantage point, the Volume (m³).
ACC_EXPORT void CalculateIsovist3D(const SharedPoint* vp, const SharedPoint* vd, int sizevd, double ViewHeight,
                                   double ViewRange, double HorizontalViewAngle, double HorizontalPrecision,
                                   double VerticalViewAngle, double VerticalPrecision, const char* path,
                                   SharedPoint** hits, float** props, int* hitsSize, int* propsSize, char* log,
                                   const char* logPath) {
    std::vector<SharedPoint> outHits;
    std::vector<float> outProps;
    int nh = rayCount(HorizontalViewAngle, HorizontalPrecision), nv = rayCount(VerticalViewAngle, VerticalPrecision);
    size_t triangles = 0;
    std::string err = guarded("CalculateIsovist3D", [&]() -> std::string {
        std::vector<Tri> tris;
        std::string e = loadObj(path, tris);
        if (!e.empty()) return e;
        Scene scene(std::move(tris));
        triangles = scene.size();
        const double dh = HorizontalPrecision * DEG, dv = VerticalPrecision * DEG, M = FT_TO_M;
        size_t perVp = (size_t)nh * nv;
        outHits.resize(sizevd * perVp);
        outProps.resize(sizevd);
        #pragma omp parallel for schedule(dynamic, 4)
        for (int i = 0; i < sizevd; ++i) {
            V3 eye = V3(vp[i]) + V3(0, 0, ViewHeight);
            double azimuth, tilt;
            viewAngles(vd, i, azimuth, tilt);
            double volume = 0;
            for (int h = 0; h < nh; ++h) {
                double a = (azimuth - HorizontalViewAngle / 2 + h * HorizontalPrecision) * DEG;
                for (int m = 0; m < nv; ++m) {
                    double el = (tilt - VerticalViewAngle / 2 + m * VerticalPrecision) * DEG;
                    V3 d(std::cos(el) * std::cos(a), std::cos(el) * std::sin(a), std::sin(el));
                    double t = std::min(ViewRange, scene.intersect(eye, d, RAY_EPS, ViewRange, false));
                    outHits[i * perVp + (size_t)h * nv + m] = toShared(eye + d * t);
                    double rm = t * M;
                    volume += rm * rm * rm / 3 * std::cos(el) * dh * dv;
                }
            }
            outProps[i] = (float)volume;
        }
        return "";
    });
    if (!err.empty()) { outHits.clear(); outProps.clear(); }
    *hits = toMalloc(outHits); *props = toMalloc(outProps);
    *hitsSize = (int)outHits.size(); *propsSize = (int)outProps.size();
    writeLog(log, logPath, !err.empty() ? err : "CalculateIsovist3D: " + std::to_string(sizevd) + " vantage points, " +
                                                     std::to_string(nh * nv) + " rays each, " +
                                                     std::to_string(triangles) + " triangles");
}

// Accessibility measures over the dist and parent ("next") matrices of CalculateAccessibilityGraph
// (N*N, row-major, row = source), computed as AccessibilityGraph.СalculateAccessibilityRelationsMeasures
// with fromId = index of the start point:
//  closeness[i]   = sum of the finite dist[i][y] (ft, unconverted, as the C# method);
//  betweenness[c] = for every source i and target y, +1 for each point met walking from y back
//                   along next[i][.] until i, -1 or a self-pointing entry; plus n for each source;
//  stepDepth[i]   = dist[fromId][i] * 0.3048 (m); unreachable: the largest finite value of that
//                   row (m); 0 for fromId itself.
ACC_EXPORT void CalculateAccessibilityMeasures(const float* dist, const int* next, int n, int fromId,
                                               double** closeness, double** betweenness, double** stepDepth,
                                               char* log) {
    const size_t N = (size_t)n;
    std::vector<double> clo, bet, step;
    std::string err = guarded("CalculateAccessibilityMeasures", [&]() -> std::string {
        clo.assign(N, 0); bet.assign(N, 0); step.assign(N, 0);
        const float* row = dist + (size_t)fromId * N;
        float maxRow = -INF;
        for (size_t y = 0; y < N; ++y)
            if (!std::isinf(row[y]) && row[y] != std::numeric_limits<float>::max()) maxRow = std::max(maxRow, row[y]);
        double surrounding = maxRow * FT_TO_M;
        #pragma omp parallel
        {
            std::vector<double> local(N, 0);
            #pragma omp for schedule(dynamic, 16)
            for (int i = 0; i < n; ++i) {
                const size_t v = (size_t)i * N;
                for (int y = 0; y < n; ++y) {
                    int c = y;
                    while (c != i) {
                        int p = next[v + c];
                        if (p == -1 || p == c) break;
                        local[c] += 1;
                        c = p;
                    }
                    local[i] += 1;
                    if (!std::isinf(dist[v + y])) clo[i] += dist[v + y];
                }
                if (i != fromId) {
                    float d = row[i];
                    step[i] = (d == std::numeric_limits<float>::max() || std::isinf(d)) ? surrounding : d * FT_TO_M;
                }
            }
            #pragma omp critical
            for (size_t k = 0; k < N; ++k) bet[k] += local[k];
        }
        return "";
    });
    if (!err.empty()) {
        try { clo.assign(N, 0); bet.assign(N, 0); step.assign(N, 0); } catch (...) { clo.clear(); bet.clear(); step.clear(); }
    }
    *closeness = toMalloc(clo); *betweenness = toMalloc(bet); *stepDepth = toMalloc(step);
    writeLog(log, nullptr, !err.empty() ? err : "CalculateAccessibilityMeasures: " + std::to_string(n) + " points");
}

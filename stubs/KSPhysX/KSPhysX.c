/*
 * Stand-in for the native KSPhysX physics library (a wrapper over the PhysX engine) that the
 * server part loads with DllImport. Not the engine: it keeps scenes, actors, shapes, materials
 * and geometries in memory, Scene_Simulate moves dynamic actors by their velocity, forces and
 * gravity (no collision response), and raycasts, overlaps and sweeps test sphere, box, capsule
 * and plane shapes; other geometries report no hit. Joints, character controllers and meshes
 * are not part of it.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { float x, y, z; } vec3;
typedef struct { float x, y, z, w; } quat;

enum { G_SPHERE = 0, G_PLANE = 1, G_CAPSULE = 2, G_BOX = 3 };
enum { A_STATIC = 0, A_DYNAMIC = 1 };
enum { F_STATIC = 1, F_DYNAMIC = 2 };
enum { RB_KINEMATIC = 1 };
enum { ACTOR_DISABLE_GRAVITY = 2 };
enum { PROP_MASS, PROP_LINEAR_DAMPING, PROP_ANGULAR_DAMPING, PROP_MAX_LINEAR, PROP_MAX_ANGULAR, PROP_MAX_DEPENETRATION };
enum { VEC_LINEAR, VEC_ANGULAR, VEC_INERTIA };
enum { MODE_FORCE, MODE_IMPULSE, MODE_VELOCITY_CHANGE, MODE_ACCELERATION };

typedef struct { uint8_t type; float radius, halfHeight; vec3 halfExtents; } geometry;
typedef struct { float staticFriction, dynamicFriction, restitution; uint8_t frictionCombine, restitutionCombine; } material;
typedef struct { uint32_t a, b, c, d; } filter;

struct actor;
typedef struct shape {
    geometry geom;
    struct actor *actor;
    vec3 position; quat rotation;
    uint8_t flags, exclusive;
    filter queryFilter, simulationFilter;
    float contactOffset, restOffset, torsionalRadius, minTorsionalRadius;
} shape;

typedef struct scene scene;
typedef struct actor {
    uint8_t type, flags, dominance, rbFlags;
    scene *scene;
    void *entityTransform;
    vec3 position; quat rotation;
    shape **shapes; int shapeCount;
    float floats[6];
    vec3 vectors[3];
    vec3 force, torque, comPosition; quat comRotation;
    vec3 kinematicPosition; quat kinematicRotation; int hasKinematicTarget;
    float sleepThreshold, stabilizationThreshold, wakeCounter, contactReportThreshold;
    uint16_t lockFlags; uint32_t positionIterations, velocityIterations;
} actor;

struct scene { actor **actors; int count; vec3 gravity; float bounceThreshold; uint8_t hitBackFaces; };

typedef struct { void *actor; void *shape; uint32_t faceIndex; uint32_t pad0; uint16_t flags; uint16_t pad; vec3 position; vec3 normal; float distance; float u, v; } rayHit;
typedef struct { void *actor; void *shape; uint32_t faceIndex; } overlapHit;
typedef struct { void *hits; uint32_t capacity, touches; uint8_t hasBlock; rayHit block; overlapHit overlapBlock; } hitBuffer;

/* ---- math ---- */
static vec3 v3(float x, float y, float z) { vec3 r = { x, y, z }; return r; }
static vec3 add(vec3 a, vec3 b) { return v3(a.x + b.x, a.y + b.y, a.z + b.z); }
static vec3 sub(vec3 a, vec3 b) { return v3(a.x - b.x, a.y - b.y, a.z - b.z); }
static vec3 mul(vec3 a, float s) { return v3(a.x * s, a.y * s, a.z * s); }
static float dot(vec3 a, vec3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static vec3 cross(vec3 a, vec3 b) { return v3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
static float len(vec3 a) { return sqrtf(dot(a, a)); }
static vec3 norm(vec3 a) { float l = len(a); return l > 0 ? mul(a, 1 / l) : a; }
static quat qmul(quat a, quat b)
{
    quat r = { a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
               a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z };
    return r;
}
static quat qconj(quat q) { quat r = { -q.x, -q.y, -q.z, q.w }; return r; }
static vec3 rotate(quat q, vec3 v)
{
    vec3 u = v3(q.x, q.y, q.z);
    vec3 t = mul(cross(u, v), 2);
    return add(add(v, mul(t, q.w)), cross(u, t));
}
static quat identity(void) { quat q = { 0, 0, 0, 1 }; return q; }

/* ---- ray tests in a shape's local space; return distance or -1 ---- */
static float raySphere(vec3 o, vec3 d, float r, vec3 *n)
{
    float b = dot(o, d), c = dot(o, o) - r * r;
    if (c <= 0) { *n = mul(d, -1); return 0; }
    float disc = b * b - c;
    if (b > 0 || disc < 0) return -1;
    float t = -b - sqrtf(disc);
    *n = norm(add(o, mul(d, t)));
    return t;
}

static float rayBox(vec3 o, vec3 d, vec3 h, vec3 *n)
{
    float tmin = -INFINITY, tmax = INFINITY; int axis = 0;
    float oo[3] = { o.x, o.y, o.z }, dd[3] = { d.x, d.y, d.z }, hh[3] = { h.x, h.y, h.z };
    for (int i = 0; i < 3; i++) {
        if (fabsf(dd[i]) < 1e-9f) { if (oo[i] < -hh[i] || oo[i] > hh[i]) return -1; continue; }
        float t1 = (-hh[i] - oo[i]) / dd[i], t2 = (hh[i] - oo[i]) / dd[i];
        if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
        if (t1 > tmin) { tmin = t1; axis = i; }
        if (t2 < tmax) tmax = t2;
        if (tmin > tmax) return -1;
    }
    if (tmax < 0) return -1;
    if (tmin < 0) { *n = mul(d, -1); return 0; }
    float nn[3] = { 0, 0, 0 }; nn[axis] = dd[axis] > 0 ? -1.0f : 1.0f;
    *n = v3(nn[0], nn[1], nn[2]);
    return tmin;
}

/* The plane is x = 0 with its normal along +x; the solid side is x < 0. */
static float rayPlane(vec3 o, vec3 d, vec3 *n)
{
    *n = v3(1, 0, 0);
    if (o.x <= 0) return 0;
    if (d.x >= 0) return -1;
    return -o.x / d.x;
}

/* The capsule's axis lies along x. */
static float rayCapsule(vec3 o, vec3 d, float r, float hh, vec3 *n)
{
    float best = -1; vec3 bn = v3(0, 0, 0), tn;
    /* the cylinder part, in the y-z plane */
    vec3 o2 = v3(0, o.y, o.z), d2 = v3(0, d.y, d.z);
    float a = dot(d2, d2), b = dot(o2, d2), c = dot(o2, o2) - r * r;
    if (a > 1e-12f) {
        float disc = b * b - a * c;
        if (disc >= 0) {
            float t = (-b - sqrtf(disc)) / a;
            if (c <= 0) t = 0;
            float x = o.x + d.x * t;
            if (t >= 0 && x >= -hh && x <= hh) { best = t; bn = c <= 0 ? mul(d, -1) : norm(v3(0, o.y + d.y * t, o.z + d.z * t)); }
        }
    }
    for (int s = -1; s <= 1; s += 2) {
        float t = raySphere(sub(o, v3(s * hh, 0, 0)), d, r, &tn);
        if (t >= 0 && (best < 0 || t < best)) { best = t; bn = tn; }
    }
    *n = bn;
    return best;
}

static float rayShape(const shape *s, vec3 origin, vec3 dir, float inflate, vec3 *point, vec3 *normal)
{
    const actor *a = s->actor;
    quat rot = qmul(a->rotation, s->rotation);
    vec3 pos = add(a->position, rotate(a->rotation, s->position));
    vec3 o = rotate(qconj(rot), sub(origin, pos)), d = rotate(qconj(rot), dir), n;
    float t;
    switch (s->geom.type) {
    case G_SPHERE: t = raySphere(o, d, s->geom.radius + inflate, &n); break;
    case G_BOX: t = rayBox(o, d, add(s->geom.halfExtents, v3(inflate, inflate, inflate)), &n); break;
    case G_CAPSULE: t = rayCapsule(o, d, s->geom.radius + inflate, s->geom.halfHeight, &n); break;
    case G_PLANE: t = rayPlane(sub(o, v3(inflate, 0, 0)), d, &n); break;
    default: return -1;
    }
    if (t < 0) return -1;
    *normal = rotate(rot, n);
    *point = add(origin, mul(dir, t));
    return t;
}

/* Radius of a query geometry, as used by overlaps and sweeps (boxes use their bounding sphere). */
static float queryRadius(const geometry *g)
{
    switch (g->type) {
    case G_SPHERE: return g->radius;
    case G_CAPSULE: return g->radius + g->halfHeight;
    case G_BOX: return len(g->halfExtents);
    default: return 0;
    }
}

static int passes(const actor *a, uint16_t queryFlags)
{
    if (a->type == A_STATIC) return (queryFlags & F_STATIC) != 0;
    return (queryFlags & F_DYNAMIC) != 0;
}

/* ---- queries ---- */
static int castRay(scene *sc, vec3 origin, vec3 dir, float distance, float inflate, hitBuffer *buffer, uint16_t queryFlags)
{
    dir = norm(dir);
    buffer->hasBlock = 0; buffer->touches = 0;
    for (int i = 0; i < sc->count; i++) {
        actor *a = sc->actors[i];
        if (!passes(a, queryFlags)) continue;
        for (int j = 0; j < a->shapeCount; j++) {
            vec3 p, n;
            float t = rayShape(a->shapes[j], origin, dir, inflate, &p, &n);
            if (t < 0 || t > distance) continue;
            if (!buffer->hasBlock || t < buffer->block.distance) {
                memset(&buffer->block, 0, sizeof(rayHit));
                buffer->block.actor = a; buffer->block.shape = a->shapes[j];
                buffer->block.flags = 1 | 2 | 4; /* position, normal, distance */
                buffer->block.position = p; buffer->block.normal = n; buffer->block.distance = t;
                buffer->hasBlock = 1;
            }
        }
    }
    return buffer->hasBlock;
}

/* ---- physics and scenes ---- */
EXPORT void RegisterLogCallback(const char *channel, void *handler, uint8_t level, uint8_t bubble) { }
EXPORT void UnregisterLogCallback(const char *channel, void *handler) { }
EXPORT void *Physics_Create(const char *pvdHost, int pvdPort, uint32_t threads) { return calloc(1, 1); }
EXPORT void Physics_Release(void *physics) { free(physics); }

EXPORT void *Physics_CreateScene(void *physics, uint8_t solverType, uint32_t flags)
{
    scene *s = calloc(1, sizeof(scene));
    s->gravity = v3(0, -9.81f, 0);
    s->bounceThreshold = 2;
    return s;
}

EXPORT void Scene_Release(scene *s)
{
    for (int i = 0; i < s->count; i++) s->actors[i]->scene = NULL;
    free(s->actors); free(s);
}

EXPORT void Scene_AddActor(scene *s, actor *a)
{
    s->actors = realloc(s->actors, sizeof(actor *) * (s->count + 1));
    s->actors[s->count++] = a;
    a->scene = s;
}

EXPORT void Scene_RemoveActor(scene *s, actor *a)
{
    for (int i = 0; i < s->count; i++)
        if (s->actors[i] == a) { s->actors[i] = s->actors[--s->count]; a->scene = NULL; return; }
}

EXPORT void Scene_Simulate(scene *s, float dt)
{
    for (int i = 0; i < s->count; i++) {
        actor *a = s->actors[i];
        if (a->type != A_DYNAMIC) continue;
        if (a->rbFlags & RB_KINEMATIC) {
            if (a->hasKinematicTarget) { a->position = a->kinematicPosition; a->rotation = a->kinematicRotation; a->hasKinematicTarget = 0; }
            continue;
        }
        float mass = a->floats[PROP_MASS] > 0 ? a->floats[PROP_MASS] : 1;
        vec3 acceleration = mul(a->force, 1 / mass);
        if (!(a->flags & ACTOR_DISABLE_GRAVITY)) acceleration = add(acceleration, s->gravity);
        vec3 v = add(a->vectors[VEC_LINEAR], mul(acceleration, dt));
        v = mul(v, 1 / (1 + dt * a->floats[PROP_LINEAR_DAMPING]));
        if (len(v) > a->floats[PROP_MAX_LINEAR]) v = mul(norm(v), a->floats[PROP_MAX_LINEAR]);
        vec3 w = add(a->vectors[VEC_ANGULAR], mul(a->torque, 1 / mass));
        w = mul(w, 1 / (1 + dt * a->floats[PROP_ANGULAR_DAMPING]));
        a->vectors[VEC_LINEAR] = v; a->vectors[VEC_ANGULAR] = w;
        a->position = add(a->position, mul(v, dt));
        quat spin = { w.x * dt * 0.5f, w.y * dt * 0.5f, w.z * dt * 0.5f, 0 };
        quat dq = qmul(spin, a->rotation);
        a->rotation.x += dq.x; a->rotation.y += dq.y; a->rotation.z += dq.z; a->rotation.w += dq.w;
        float l = sqrtf(a->rotation.x * a->rotation.x + a->rotation.y * a->rotation.y + a->rotation.z * a->rotation.z + a->rotation.w * a->rotation.w);
        a->rotation.x /= l; a->rotation.y /= l; a->rotation.z /= l; a->rotation.w /= l;
        a->force = v3(0, 0, 0); a->torque = v3(0, 0, 0);
    }
}

/* Writes each dynamic actor's pose to its entity transform: a position followed by a rotation. */
EXPORT void Scene_FetchResults(scene *s)
{
    for (int i = 0; i < s->count; i++) {
        actor *a = s->actors[i];
        if (a->type == A_DYNAMIC && a->entityTransform) {
            memcpy(a->entityTransform, &a->position, sizeof(vec3));
            memcpy((char *)a->entityTransform + sizeof(vec3), &a->rotation, sizeof(quat));
        }
    }
}

EXPORT void Scene_SetGravity(scene *s, vec3 *g) { s->gravity = *g; }
EXPORT void Scene_GetGravity(scene *s, vec3 *g) { *g = s->gravity; }
EXPORT float Scene_GetBounceThreshold(scene *s) { return s->bounceThreshold; }
EXPORT void Scene_SetBounceThreshold(scene *s, float t) { s->bounceThreshold = t; }
EXPORT uint8_t Scene_GetQueriesHitBackFaces(scene *s) { return s->hitBackFaces; }
EXPORT void Scene_SetQueriesHitBackFaces(scene *s, uint8_t v) { s->hitBackFaces = v; }
EXPORT void *Scene_GetWokeActors(scene *s, uint32_t *count) { *count = 0; return NULL; }
EXPORT void *Scene_GetSleptActors(scene *s, uint32_t *count) { *count = 0; return NULL; }
EXPORT void *Scene_GetContacts(scene *s, uint32_t *count) { *count = 0; return NULL; }
EXPORT void *Scene_GetBrokenJoints(scene *s, uint32_t *count) { *count = 0; return NULL; }
EXPORT void *Scene_ForceDynamicTreeRebuild(scene *s, uint8_t a, uint8_t b) { return NULL; }

EXPORT uint8_t Scene_Raycast(scene *s, vec3 *origin, vec3 *dir, float distance, hitBuffer *buffer,
    uint16_t hitFlags, filter *f, uint16_t queryFlags, void *queryFilter)
{
    return (uint8_t)castRay(s, *origin, *dir, distance, 0, buffer, queryFlags);
}

/* A sweep casts the query's center against shapes grown by the query geometry's radius. */
EXPORT uint8_t Scene_Sweep(scene *s, geometry *g, vec3 *position, quat *rotation, vec3 *dir, float distance,
    hitBuffer *buffer, uint16_t hitFlags, filter *f, uint16_t queryFlags, void *queryFilter, float inflate)
{
    return (uint8_t)castRay(s, *position, *dir, distance, queryRadius(g) + inflate, buffer, queryFlags);
}

/* An overlap reports each shape that holds the query's center once grown by the query's radius. */
EXPORT uint8_t Scene_Overlap(scene *s, geometry *g, vec3 *position, quat *rotation, hitBuffer *buffer,
    filter *f, uint16_t queryFlags, void *queryFilter)
{
    float r = queryRadius(g);
    buffer->hasBlock = 0; buffer->touches = 0;
    overlapHit *hits = buffer->hits;
    for (int i = 0; i < s->count; i++) {
        actor *a = s->actors[i];
        if (!passes(a, queryFlags)) continue;
        for (int j = 0; j < a->shapeCount; j++) {
            vec3 p, n;
            if (rayShape(a->shapes[j], *position, v3(0, 1, 0), r, &p, &n) != 0) continue;
            if (buffer->touches < buffer->capacity) {
                hits[buffer->touches].actor = a; hits[buffer->touches].shape = a->shapes[j]; hits[buffer->touches].faceIndex = 0;
                buffer->touches++;
            }
        }
    }
    return buffer->touches > 0;
}

/* ---- hit buffers ---- */
static hitBuffer *createBuffer(void *hits, uint32_t size) { hitBuffer *b = calloc(1, sizeof(hitBuffer)); b->hits = hits; b->capacity = size; return b; }
EXPORT hitBuffer *Raycast_CreateBuffer(void *hits, uint32_t size) { return createBuffer(hits, size); }
EXPORT void Raycast_ReleaseBuffer(hitBuffer *b) { free(b); }
EXPORT uint8_t Raycast_GetHasBlock(hitBuffer *b) { return b->hasBlock; }
EXPORT void Raycast_GetBlock(hitBuffer *b, rayHit *hit) { *hit = b->block; }
EXPORT uint8_t Raycast_GetHasAnyHits(hitBuffer *b) { return b->hasBlock || b->touches > 0; }
EXPORT uint32_t Raycast_GetTouchCount(hitBuffer *b) { return b->touches; }
EXPORT hitBuffer *Sweep_CreateBuffer(void *hits, uint32_t size) { return createBuffer(hits, size); }
EXPORT void Sweep_ReleaseBuffer(hitBuffer *b) { free(b); }
EXPORT uint8_t Sweep_GetHasBlock(hitBuffer *b) { return b->hasBlock; }
EXPORT void Sweep_GetBlock(hitBuffer *b, rayHit *hit) { *hit = b->block; }
EXPORT uint8_t Sweep_GetHasAnyHits(hitBuffer *b) { return b->hasBlock || b->touches > 0; }
EXPORT uint32_t Sweep_GetTouchCount(hitBuffer *b) { return b->touches; }
EXPORT hitBuffer *Overlap_CreateBuffer(void *hits, uint32_t size) { return createBuffer(hits, size); }
EXPORT void Overlap_ReleaseBuffer(hitBuffer *b) { free(b); }
EXPORT uint8_t Overlap_GetHasBlock(hitBuffer *b) { return 0; }
EXPORT void Overlap_GetBlock(hitBuffer *b, overlapHit *hit) { *hit = b->overlapBlock; }
EXPORT uint8_t Overlap_GetHasAnyHits(hitBuffer *b) { return b->touches > 0; }
EXPORT uint32_t Overlap_GetTouchCount(hitBuffer *b) { return b->touches; }

/* ---- materials ---- */
EXPORT material *Physics_CreateMaterial(void *physics, float sf, float df, float r, uint8_t fc, uint8_t rc)
{
    material *m = malloc(sizeof(material));
    m->staticFriction = sf; m->dynamicFriction = df; m->restitution = r; m->frictionCombine = fc; m->restitutionCombine = rc;
    return m;
}
EXPORT void Material_Release(material *m) { free(m); }
EXPORT float Material_GetStaticFriction(material *m) { return m->staticFriction; }
EXPORT void Material_SetStaticFriction(material *m, float v) { m->staticFriction = v; }
EXPORT float Material_GetDynamicFriction(material *m) { return m->dynamicFriction; }
EXPORT void Material_SetDynamicFriction(material *m, float v) { m->dynamicFriction = v; }
EXPORT float Material_GetRestitution(material *m) { return m->restitution; }
EXPORT void Material_SetRestitution(material *m, float v) { m->restitution = v; }
EXPORT uint8_t Material_GetFrictionCombineMode(material *m) { return m->frictionCombine; }
EXPORT void Material_SetFrictionCombineMode(material *m, uint8_t v) { m->frictionCombine = v; }
EXPORT uint8_t Material_GetRestitutionCombineMode(material *m) { return m->restitutionCombine; }
EXPORT void Material_SetRestitutionCombineMode(material *m, uint8_t v) { m->restitutionCombine = v; }

/* ---- geometries ---- */
static geometry *createGeometry(uint8_t type) { geometry *g = calloc(1, sizeof(geometry)); g->type = type; return g; }
EXPORT geometry *Geometry_CreateSphere(float radius) { geometry *g = createGeometry(G_SPHERE); g->radius = radius; return g; }
EXPORT geometry *Geometry_CreateBox(vec3 *halfExtents) { geometry *g = createGeometry(G_BOX); g->halfExtents = *halfExtents; return g; }
EXPORT geometry *Geometry_CreateCapsule(float radius, float halfHeight) { geometry *g = createGeometry(G_CAPSULE); g->radius = radius; g->halfHeight = halfHeight; return g; }
EXPORT geometry *Geometry_CreatePlane(void) { return createGeometry(G_PLANE); }
EXPORT void Geometry_ReleaseSphere(geometry *g) { free(g); }
EXPORT void Geometry_ReleaseBox(geometry *g) { free(g); }
EXPORT void Geometry_ReleaseCapsule(geometry *g) { free(g); }
EXPORT void Geometry_ReleasePlane(geometry *g) { free(g); }
EXPORT uint8_t Geometry_GetType(geometry *g) { return g->type; }

/* ---- shapes ---- */
EXPORT shape *Physics_CreateShape(void *physics, geometry *g, material *m, vec3 *position, quat *rotation, uint8_t exclusive)
{
    shape *s = calloc(1, sizeof(shape));
    s->geom = *g; s->position = *position; s->rotation = *rotation; s->exclusive = exclusive;
    s->flags = 1 | 2; /* simulation and query shape */
    s->contactOffset = 0.02f;
    return s;
}
EXPORT void Shape_Release(shape *s) { free(s); }
EXPORT uint8_t Shape_IsExclusive(shape *s) { return s->exclusive; }
EXPORT void Shape_SetGeometry(shape *s, geometry *g) { s->geom = *g; }
EXPORT void Shape_SetMaterials(shape *s, void **materials, uint16_t count) { }
EXPORT uint8_t Shape_GetFlags(shape *s) { return s->flags; }
EXPORT void Shape_SetFlags(shape *s, uint8_t f) { s->flags = f; }
EXPORT void Shape_SetFlag(shape *s, uint8_t f, uint8_t v) { s->flags = v ? (s->flags | f) : (s->flags & ~f); }
EXPORT void Shape_GetQueryFilterData(shape *s, filter *f) { *f = s->queryFilter; }
EXPORT void Shape_SetQueryFilterData(shape *s, filter *f) { s->queryFilter = *f; }
EXPORT void Shape_GetSimulationFilterData(shape *s, filter *f) { *f = s->simulationFilter; }
EXPORT void Shape_SetSimulationFilterData(shape *s, filter *f) { s->simulationFilter = *f; }
EXPORT void Shape_GetPosition(shape *s, vec3 *p) { *p = s->position; }
EXPORT void Shape_SetPosition(shape *s, vec3 *p) { s->position = *p; }
EXPORT void Shape_GetRotation(shape *s, quat *r) { *r = s->rotation; }
EXPORT void Shape_SetRotation(shape *s, quat *r) { s->rotation = *r; }
EXPORT void Shape_SetPose(shape *s, vec3 *p, quat *r) { s->position = *p; s->rotation = *r; }
EXPORT void Shape_GetPose(shape *s, vec3 *p, quat *r) { *p = s->position; *r = s->rotation; }
EXPORT float Shape_GetContactOffset(shape *s) { return s->contactOffset; }
EXPORT void Shape_SetContactOffset(shape *s, float v) { s->contactOffset = v; }
EXPORT float Shape_GetRestOffset(shape *s) { return s->restOffset; }
EXPORT void Shape_SetRestOffset(shape *s, float v) { s->restOffset = v; }
EXPORT float Shape_GetMinTorsionalPatchRadius(shape *s) { return s->minTorsionalRadius; }
EXPORT void Shape_SetMinTorsionalPatchRadius(shape *s, float v) { s->minTorsionalRadius = v; }
EXPORT float Shape_GetTorsionalPatchRadius(shape *s) { return s->torsionalRadius; }
EXPORT void Shape_SetTorsionalPatchRadius(shape *s, float v) { s->torsionalRadius = v; }

/* ---- actors ---- */
static actor *createActor(uint8_t type, void *transformData)
{
    actor *a = calloc(1, sizeof(actor));
    a->type = type; a->entityTransform = transformData; a->rotation = identity(); a->comRotation = identity();
    a->floats[PROP_MASS] = 1; a->floats[PROP_ANGULAR_DAMPING] = 0.05f;
    a->floats[PROP_MAX_LINEAR] = a->floats[PROP_MAX_ANGULAR] = a->floats[PROP_MAX_DEPENETRATION] = INFINITY;
    a->vectors[VEC_INERTIA] = v3(1, 1, 1);
    return a;
}
static void releaseActor(actor *a)
{
    if (a->scene) Scene_RemoveActor(a->scene, a);
    for (int i = 0; i < a->shapeCount; i++) a->shapes[i]->actor = NULL;
    free(a->shapes); free(a);
}
EXPORT actor *Physics_CreateRigidStatic(void *physics, void *transformData) { return createActor(A_STATIC, transformData); }
EXPORT actor *Physics_CreateRigidDynamic(void *physics, void *transformData) { return createActor(A_DYNAMIC, transformData); }
EXPORT void RigidStatic_Release(actor *a) { releaseActor(a); }
EXPORT void RigidDynamic_Release(actor *a) { releaseActor(a); }

EXPORT void *Actor_GetEntityTransform(actor *a) { return a->entityTransform; }
EXPORT void Actor_SetEntityTransform(actor *a, void *t) { a->entityTransform = t; }
EXPORT uint8_t Actor_GetType(actor *a) { return a->type; }
EXPORT scene *Actor_GetScene(actor *a) { return a->scene; }
EXPORT uint8_t Actor_GetActorFlags(actor *a) { return a->flags; }
EXPORT void Actor_SetActorFlags(actor *a, uint8_t f) { a->flags = f; }
EXPORT void Actor_SetActorFlag(actor *a, uint8_t f, uint8_t v) { a->flags = v ? (a->flags | f) : (a->flags & ~f); }
EXPORT uint8_t Actor_GetDominanceGroup(actor *a) { return a->dominance; }
EXPORT void Actor_SetDominanceGroup(actor *a, uint8_t d) { a->dominance = d; }
EXPORT void *Actor_GetAggregate(actor *a) { return NULL; }
EXPORT void Actor_SetGlobalPose(actor *a, vec3 *p, quat *r) { a->position = *p; a->rotation = *r; }

/* Takes each actor's pose from its entity transform: a position followed by a rotation. */
EXPORT void Actor_UpdateActorTransforms(actor **actors, int count)
{
    for (int i = 0; i < count; i++) {
        actor *a = actors[i];
        if (!a->entityTransform) continue;
        memcpy(&a->position, a->entityTransform, sizeof(vec3));
        memcpy(&a->rotation, (char *)a->entityTransform + sizeof(vec3), sizeof(quat));
    }
}

EXPORT void RigidActor_AttachShape(actor *a, shape *s)
{
    a->shapes = realloc(a->shapes, sizeof(shape *) * (a->shapeCount + 1));
    a->shapes[a->shapeCount++] = s;
    s->actor = a;
}

EXPORT void RigidActor_DetachShape(actor *a, shape *s)
{
    for (int i = 0; i < a->shapeCount; i++)
        if (a->shapes[i] == s) { a->shapes[i] = a->shapes[--a->shapeCount]; s->actor = NULL; return; }
}

/* ---- rigid bodies ---- */
static void applyForce(actor *a, vec3 *target, vec3 f, uint8_t mode)
{
    float mass = a->floats[PROP_MASS] > 0 ? a->floats[PROP_MASS] : 1;
    vec3 *velocity = target == &a->force ? &a->vectors[VEC_LINEAR] : &a->vectors[VEC_ANGULAR];
    switch (mode) {
    case MODE_FORCE: *target = add(*target, f); break;
    case MODE_ACCELERATION: *target = add(*target, mul(f, mass)); break;
    case MODE_IMPULSE: *velocity = add(*velocity, mul(f, 1 / mass)); break;
    case MODE_VELOCITY_CHANGE: *velocity = add(*velocity, f); break;
    }
}
EXPORT void RigidBody_AddForce(actor *a, vec3 *f, uint8_t mode, uint8_t wake) { applyForce(a, &a->force, *f, mode); }
EXPORT void RigidBody_AddTorque(actor *a, vec3 *t, uint8_t mode, uint8_t wake) { applyForce(a, &a->torque, *t, mode); }
EXPORT void RigidBody_AddForceAtPosition(actor *a, vec3 *f, vec3 *p, uint8_t mode, uint8_t wake)
{
    applyForce(a, &a->force, *f, mode);
    applyForce(a, &a->torque, cross(sub(*p, a->position), *f), mode);
}
EXPORT void RigidBody_ClearForce(actor *a, uint8_t mode) { a->force = v3(0, 0, 0); }
EXPORT void RigidBody_ClearTorque(actor *a, uint8_t mode) { a->torque = v3(0, 0, 0); }
EXPORT uint8_t RigidBody_GetRigidBodyFlags(actor *a) { return a->rbFlags; }
EXPORT void RigidBody_SetRigidBodyFlag(actor *a, uint8_t f, uint8_t v) { a->rbFlags = v ? (a->rbFlags | f) : (a->rbFlags & ~f); }
EXPORT float RigidBody_GetFloat(actor *a, int p) { return a->floats[p]; }
EXPORT void RigidBody_SetFloat(actor *a, int p, float v) { a->floats[p] = v; }
EXPORT void RigidBody_GetVector(actor *a, int p, vec3 *v) { *v = a->vectors[p]; }
EXPORT void RigidBody_SetVector(actor *a, int p, vec3 *v) { a->vectors[p] = *v; }
EXPORT void RigidBody_GetCMassLocalPose(actor *a, vec3 *p, quat *r) { *p = a->comPosition; *r = a->comRotation; }
EXPORT void RigidBody_SetCMassLocalPose(actor *a, vec3 *p, quat *r) { a->comPosition = *p; a->comRotation = *r; }
EXPORT void RigidBody_SetMassAndUpdateInertiaTensor(actor *a, float mass) { a->floats[PROP_MASS] = mass; a->vectors[VEC_INERTIA] = v3(mass, mass, mass); }
EXPORT void RigidBody_BuildMassProperties(actor *a, uint8_t flags)
{
    if (flags & 1) a->vectors[VEC_INERTIA] = v3(a->floats[PROP_MASS], a->floats[PROP_MASS], a->floats[PROP_MASS]);
    if (flags & 2) a->comPosition = v3(0, 0, 0);
}
EXPORT void RigidBody_BuildAllMassProperties(actor **actors, uint8_t *flags, int count)
{
    for (int i = 0; i < count; i++) RigidBody_BuildMassProperties(actors[i], flags[i]);
}

EXPORT void RigidDynamic_GetKinematicTarget(actor *a, vec3 *p, quat *r) { *p = a->kinematicPosition; *r = a->kinematicRotation; }
EXPORT void RigidDynamic_SetKinematicTarget(actor *a, vec3 *p, quat *r) { a->kinematicPosition = *p; a->kinematicRotation = *r; a->hasKinematicTarget = 1; }
EXPORT uint8_t RigidDynamic_IsSleeping(actor *a) { return 0; }
EXPORT float RigidDynamic_GetSleepThreshold(actor *a) { return a->sleepThreshold; }
EXPORT float RigidDynamic_SetSleepThreshold(actor *a, float v) { return a->sleepThreshold = v; }
EXPORT float RigidDynamic_GetStabilizationThreshold(actor *a) { return a->stabilizationThreshold; }
EXPORT void RigidDynamic_SetStabilizationThreshold(actor *a, float v) { a->stabilizationThreshold = v; }
EXPORT uint16_t RigidDynamic_GetRigidDynamicLockFlags(actor *a) { return a->lockFlags; }
EXPORT void RigidDynamic_SetRigidDynamicLockFlags(actor *a, uint8_t f) { a->lockFlags = f; }
EXPORT void RigidDynamic_SetRigidDynamicLockFlag(actor *a, uint16_t f, uint8_t v) { a->lockFlags = v ? (a->lockFlags | f) : (a->lockFlags & ~f); }
EXPORT float RigidDynamic_GetWakeCounter(actor *a) { return a->wakeCounter; }
EXPORT void RigidDynamic_SetWakeCounter(actor *a, float v) { a->wakeCounter = v; }
EXPORT void RigidDynamic_WakeUp(actor *a) { }
EXPORT void RigidDynamic_PutToSleep(actor *a) { a->vectors[VEC_LINEAR] = a->vectors[VEC_ANGULAR] = v3(0, 0, 0); }
EXPORT void RigidDynamic_GetSolverIterationCounts(actor *a, uint32_t *p, uint32_t *v) { *p = a->positionIterations; *v = a->velocityIterations; }
EXPORT float RigidDynamic_SetSolverIteractionCounts(actor *a, uint32_t p, uint32_t v) { a->positionIterations = p; a->velocityIterations = v; return 0; }
EXPORT float RigidDynamic_GetContactReportThreshold(actor *a) { return a->contactReportThreshold; }
EXPORT float RigidDynamic_SetContactReportThreshold(actor *a, float v) { return a->contactReportThreshold = v; }

/* ---- controller managers (capsule controllers are not part of this stand-in) ---- */
typedef struct { scene *scene; uint8_t overlapRecovery; } controllerManager;
EXPORT controllerManager *Scene_CreateControllerManager(scene *s) { controllerManager *m = calloc(1, sizeof(controllerManager)); m->scene = s; m->overlapRecovery = 1; return m; }
EXPORT void ControllerManager_SetOverlapRecoveryModule(controllerManager *m, uint8_t flag) { m->overlapRecovery = flag; }
EXPORT void ControllerManager_Release(controllerManager *m) { free(m); }

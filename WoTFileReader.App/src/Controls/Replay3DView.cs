/*
 * Declares the state of an Avalonia OpenGL control that draws a replay in 3D. Alongside the state
 * it holds tuning constants and the GLSL ES 3.0 sources for terrain, layered ground, water, sky,
 * map objects, trees, vehicles, outlines, effects and a heat overlay. GL handles, buffers and the
 * uniform cache are fields shared by the code that creates and draws with them, while the time
 * series and styled properties feed what each frame shows. The shader strings are pieces rather
 * than whole programs: most fragment sources call scene or haze and read uHaze, which only
 * EnvironmentCode defines. Every source needs Header in front for its #version line, and
 * ObjectFragment already has ObjectMixFragment prepended.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Silk.NET.OpenGL;
using WoTFileReader.App.ViewModels;
using WoTFileReader.Armor;
using WoTFileReader.GameData;
using WoTFileReader.Replay;

namespace WoTFileReader.App.Controls;

public sealed partial class Replay3DView : OpenGlControlBase, ICustomHitTest
{
	private const float PingAboveVehicle = 6.5f;
	private const float PingAboveGround = 1.5f;

	private TeamOverview? teamOverview;
	private OwnVehicleTimeline? ownTimeline;
	private MinimapCamera? minimapCamera;

	/// <summary>
	/// Stride of one terrain vertex: 6 floats or 24 bytes, matching TerrainVertex's vec3 aPosition
	/// at location 0 and vec3 aNormal at location 1.
	/// </summary>
	private const int FloatsPerTerrainVertex = 6; // Ort, Normale
	/// <summary>
	/// 9 floats or 36 bytes per vertex: 3 position, 3 normal, 2 uv and 1 part index, matching
	/// TankVertex locations 0 to 3. The part value picks one of the four uPose matrices, so it has
	/// to be a whole number from 0 to 3.
	/// </summary>
	private const int FloatsPerTankVertex = 9;    // Ort, Normale, Texturkoordinaten, Teil
	private const int UploadsPerFrame = 2;
	private const int MaxAnisotropyExt = 0x84FE;  // GL_TEXTURE_MAX_ANISOTROPY
	private const float MarkerHeight = 3.6f;
	private const float ZoomedMarkerHeight = 2.8f;
	private const double StepSeconds = 5;

	private readonly OrbitCamera camera = new();
	private bool cameraPlaced;

	// Laufzeitzustand: GL-Objekte leben im Kontextrahmen
	private GL? gl;
	private bool failed;
	private bool hasAnisotropy;
	private int maxSamples;
	private uint terrainProgram, tankProgram, plainProgram;
	/// <summary>
	/// Cached uniform locations, keyed by program as well as name because GL assigns locations per
	/// program. The same name, such as uViewProjection or uLight, can sit at different locations in
	/// terrainProgram and tankProgram.
	/// </summary>
	private readonly Dictionary<(uint Program, string Name), int> uniforms = new();
	private uint terrainVao, terrainVbo, terrainEbo, mapTexture;
	private uint boxVao, boxVbo;
	private uint terrainIndexCount;
	private MapTerrain? uploadedTerrain;
	private Func<float, float, float>? groundAt;
	private int uploadedTerrainStep;
	private TextureImage? uploadedMap;
	private uint objectProgram, treeProgram;
	private readonly List<ObjectMesh> objectMeshes = new();
	private readonly List<TreeMesh> treeMeshes = new();
	private readonly List<uint> objectTextures = new();
	private MapObjectSet? uploadedObjects;
	private const int BatchesPerFrame = 40;
	private const int TexturesPerFrame = 24;
	/// <summary>
	/// 6 floats per tree vertex, position and normal, read by TreeVertex at locations 0 and 1;
	/// trees have no uv attribute.
	/// </summary>
	private const int FloatsPerTreeVertex = 6;   // Ort, Normale
	/// <summary>
	/// 19 floats per tree instance: 16 for the mat4 aInstance, which as a vertex attribute takes
	/// the four locations 3 to 6, plus 3 for the vec3 aColor at location 7.
	/// </summary>
	private const int FloatsPerTreeInstance = 19; // 16 Transformation, Farbe

	private readonly Dictionary<string, TankMesh> tankMeshes = new(); // Schlüssel je Fahrzeugtyp

	// Zielpuffer
	private int targetWidth, targetHeight, targetSamples;
	private uint colorFbo, colorBuffer, colorDepth;

	// Steuerung: Linksziehen dreht/hebt, Rechts verschiebt, Rad zoomt
	private Point lastPointer, pressedAt;
	private bool movedSincePress;
	private PointerUpdateKind dragging = PointerUpdateKind.Other;
	// Zeitreihen je Fahrzeug
	private HealthTimeline? health;
	private CombatTimeline? combat;
	// Nachladezeitreihen je Fahrzeug
	private readonly Dictionary<int, ReloadTimeline> reloads = new();
	// Zeitreihen je beobachtetem Fahrzeug
	private readonly Dictionary<ObservedVehicle, (OwnVehicleTimeline? Health, ReloadTimeline? Reload)> observedTimelines = new();
	// Geschützerhitzung je Fahrzeug
	private readonly Dictionary<int, (Func<float, HeatState> At, bool Exact)?> heats = new();
	// gemessene Geschütztemperaturen je Fahrzeug
	private IReadOnlyDictionary<int, IReadOnlyList<GunTemperatureRecord>>? temperatures;
	// Ladeschuss über den Film verfolgt
	private ChargeableBurstTimeline? burstTimeline;
	private IReadOnlyDictionary<int, IShotChargeTimeline>? shotCharges;
	private int shotChargeTanks;
	private FuzeTimeline? fuzeTimeline;

	// Effekte tragen Ort, Uv, Farbe und Helligkeit; additiv geblendet, sie verdecken nichts
	private uint effectProgram, effectVao, effectVbo;
	// Kontur ausgewählter Fahrzeuge
	private uint outlineProgram;
	private const float OutlinePixels = 2f;
	private const float HiddenFillMargin = 0.6f;
	private readonly List<float> effects = new();
	/// <summary>
	/// 10 floats per effect vertex: 3 position, 2 uv, 3 color and 2 for aAmount. In EffectFragment
	/// aAmount.x scales the color and aAmount.y becomes the alpha.
	/// </summary>
	private const int FloatsPerEffectVertex = 10; // Ort, Uv, Farbe, Helligkeit, Deckkraft

	private const float ShotAfterglow = 1.5f;    // Schuss länger als einen Tick zeigen
	private const float FlashSeconds = 0.12f;
	private const float SmokeSeconds = 1.4f;
	private const float SparkSeconds = 0.35f;
	private const float DustSeconds = 1f;
	private const float TrailFadeSeconds = 0.8f;
	private const float StreakLength = 70f;
	private const float TrailPixels = 1.2f;
	private const float StreakPixels = 2.4f;
	private const float MinDiscPixels = 5f;   // von weitem auch durch Dunst erkennbar
	private const float ImpactSeconds = 8f;
	private const float ImpactFadeSeconds = 2f;
	private const float ImpactRadius = 0.11f;
	private const float ImpactPixels = 4f;
	private const float ImpactTailMeters = 1.6f;
	private const float ImpactTailPixels = 1.6f;
	private const float ImpactPull = 0.12f;
	// Auftreffpunkte je Treffer mit dem Modell, an dem sie ermittelt wurden
	private readonly Dictionary<ShotImpact, (VehicleHitModel Model, LocatedImpact? Located)> locatedImpacts = new();
	private float viewTanHalfFov, markerShrink;
	private readonly CameraClearance thirdClearance = new();
	private readonly System.Diagnostics.Stopwatch clearanceClock = new();

	private const float RecoilMeters = 0.25f;   // Rohr zurück, dann langsam wieder nach vorn
	private const float RecoilBackSeconds = 0.04f;
	private const float RecoilReturnSeconds = 0.5f;

	private const float DamageSeconds = 2.2f;   // die Schadenszahl wandert nach oben
	private const float DamageRisePixels = 26f;
	private const float ResultSeconds = 3f;
	private const float ResultOffsetPixels = 20f;
	private const float MarkLabelPixels = 46f;
	// gehaltene Tasten für Drehen und Zoomen
	private readonly HashSet<Key> heldKeys = new();
	private readonly Avalonia.Threading.DispatcherTimer keyTimer;
	private readonly System.Diagnostics.Stopwatch keyClock = new();
	private bool fastKeys;

	private const float MinThirdDistance = 5f;
	private const float MaxThirdDistance = 60f;
	private float scopeZoom;     // die gewählte Zoomstufe
	private float thirdDistance = 20f; // Abstand hinter dem Fahrzeug
	private Vector3 viewEye, viewRight, viewForward; // Standpunkt und Achsen des letzten Bilds
	private int? hiddenVehicle = null;
	private int? viewedEntity = null;
	private bool scopeCenter;
	private const double ClickTolerance = 4;
	// How far from a vehicle's point on the screen a click still picks it.
	private const double PickRadius = 26;

	/// <summary>
	/// GLSL ES requires #version as the first line of a source, so this header goes before every
	/// other piece, including EnvironmentCode. Fragment shaders in GLSL ES have no default float
	/// precision, which is why it is set here.
	/// </summary>
	private const string Header = "#version 300 es\nprecision highp float;\nprecision highp int;\n";

	/// <summary>
	/// The map uv comes from the world position, with x running east and v growing as z falls below
	/// the north edge. For example, with uMapRect = (-500, 500, 1/1000, 1/1000), the point x = 0, z
	/// = 0 gets uv (0.5, 0.5), and x = -500, z = 500 gets (0, 0).
	/// </summary>
	private const string TerrainVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec3 aNormal;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"uniform vec4 uMapRect; // Westrand, Nordrand, 1/Breite, 1/Höhe\r\n" +
		"out vec3 vNormal;\r\n" +
		"out vec2 vUv;\r\n" +
		"void main() {\r\n" +
		"  gl_Position = uViewProjection * vec4(aPosition, 1.0);\r\n" +
		"  vNormal = aNormal;\r\n" +
		"  vUv = vec2((aPosition.x - uMapRect.x) * uMapRect.z, (uMapRect.y - aPosition.z) * uMapRect.w);\r\n" +
		"}";

	/// <summary>
	/// Uv values outside 0..1 keep the flat base color, as does everything when uHasMap is 0. The
	/// diffuse term gives shade between 0.55 and 1.25, and the min caps the product at 1 before
	/// scene applies tint and haze.
	/// </summary>
	private const string TerrainFragment =
		"in vec3 vNormal;\r\n" +
		"in vec2 vUv;\r\n" +
		"uniform sampler2D uMap;\r\n" +
		"uniform float uHasMap;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  // Die Minimap deckt nur die Spielfläche ab; außen herum ein einheitlicher, ruhiger Boden\r\n" +
		"  vec3 color = vec3(0.40, 0.41, 0.35);\r\n" +
		"  bool inside = vUv.x >= 0.0 && vUv.x <= 1.0 && vUv.y >= 0.0 && vUv.y <= 1.0;\r\n" +
		"  if (uHasMap > 0.5 && inside) {\r\n" +
		"    color = texture(uMap, vUv).bgr; // TextureImage liegt als BGRA im Speicher\r\n" +
		"  }\r\n" +
		"  float shade = 0.55 + 0.7 * max(dot(normalize(vNormal), uLight), 0.0);\r\n" +
		"  result = vec4(min(color * shade, vec3(1.0)), 1.0);\r\n" +
		"  result.rgb = scene(result.rgb);\r\n" +
		"}";

	/// <summary>
	/// Each vertex is moved by the pose of its part, so the four parts of one mesh can be posed
	/// independently in a single draw. The normal is turned by the upper 3x3 of the same matrix.
	/// </summary>
	private const string TankVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec3 aNormal;\r\n" +
		"layout(location = 2) in vec2 aUv;\r\n" +
		"layout(location = 3) in float aPart;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"uniform mat4 uPose[4];\r\n" +
		"out vec3 vNormal;\r\n" +
		"out vec2 vUv;\r\n" +
		"void main() {\r\n" +
		"  int part = int(aPart);\r\n" +
		"  gl_Position = uViewProjection * (uPose[part] * vec4(aPosition, 1.0));\r\n" +
		"  vNormal = mat3(uPose[part]) * aNormal;\r\n" +
		"  vUv = aUv;\r\n" +
		"}";

	/// <summary>
	/// abs of the dot product lights both sides of a face alike, so shading stays the same
	/// whichever way a normal points. shade runs from 0.6 to 1.25 and is then scaled by
	/// uBrightness. Texels with alpha under 0.02 are discarded instead of blended.
	/// </summary>
	private const string TankFragment =
		"in vec3 vNormal;\r\n" +
		"in vec2 vUv;\r\n" +
		"uniform sampler2D uTexture;\r\n" +
		"uniform float uTextured;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"uniform float uBrightness;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  vec3 color = vec3(0.45);\r\n" +
		"  if (uTextured > 0.5) {\r\n" +
		"    vec4 texel = texture(uTexture, vUv);\r\n" +
		"    if (texel.a < 0.02) { discard; } // durchsichtig (z. B. Netze)\r\n" +
		"    color = texel.bgr;\r\n" +
		"  }\r\n" +
		"  float shade = 0.6 + 0.65 * abs(dot(normalize(vNormal), uLight));\r\n" +
		"  result = vec4(min(color * shade * uBrightness, vec3(1.0)), 1.0);\r\n" +
		"  result.rgb = scene(result.rgb);\r\n" +
		"}";

	/// <summary>
	/// Draws geometry in one flat uColor with no lighting, placed in the world by uModel; only
	/// position at location 0 is read.
	/// </summary>
	private const string PlainVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"uniform mat4 uModel;\r\n" +
		"void main() { gl_Position = uViewProjection * (uModel * vec4(aPosition, 1.0)); }";

	private const string PlainFragment =
		"uniform vec3 uColor;\r\n" +
		"out vec4 result;\r\n" +
		"void main() { result = vec4(uColor, 1.0); }";

	/// <summary>
	/// The vertex is first pulled uPull world units toward uEye, which changes its depth, and is
	/// then shifted by uOffset in normalized device coordinates. Multiplying the offset by
	/// gl_Position.w before the perspective divide keeps the shift the same on screen at any
	/// distance.
	/// </summary>
	private const string OutlineVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 3) in float aPart;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"uniform mat4 uPose[4];\r\n" +
		"uniform vec2 uOffset;\r\n" +
		"uniform vec3 uEye;\r\n" +
		"uniform float uPull;\r\n" +
		"void main() {\r\n" +
		"  vec4 world = uPose[int(aPart)] * vec4(aPosition, 1.0);\r\n" +
		"  world.xyz += normalize(uEye - world.xyz) * uPull;\r\n" +
		"  gl_Position = uViewProjection * world;\r\n" +
		"  gl_Position.xy += uOffset * gl_Position.w;\r\n" +
		"}";

	/// <summary>
	/// aInstance is a per-instance world matrix filling locations 3 to 6, which is why the second
	/// uv set aUv2 sits at location 7 (SecondUvAttribute). vWorld feeds the foliage fade, the
	/// derivatives in globalNormal and the scene haze.
	/// </summary>
	private const string ObjectVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec3 aNormal;\r\n" +
		"layout(location = 2) in vec2 aUv;\r\n" +
		"layout(location = 3) in mat4 aInstance;\r\n" +
		"layout(location = 7) in vec2 aUv2;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"out vec3 vNormal;\r\n" +
		"out vec2 vUv;\r\n" +
		"out vec2 vUv2;\r\n" +
		"out vec3 vWorld;\r\n" +
		"void main() {\r\n" +
		"  vec4 world = aInstance * vec4(aPosition, 1.0);\r\n" +
		"  gl_Position = uViewProjection * world;\r\n" +
		"  vNormal = mat3(aInstance) * aNormal;\r\n" +
		"  vUv = aUv;\r\n" +
		"  vUv2 = aUv2;\r\n" +
		"  vWorld = world.xyz;\r\n" +
		"}";

	/// <summary>
	/// In coverage mode the alpha cut becomes a ramp about one pixel wide: with uAlphaCut 0.5 and
	/// fwidth 0.04, texel alpha 0.5 gives 0.5 and 0.52 gives 1. Foliage closer than 6 units to uEye
	/// is removed and foliage beyond 30 is kept. In between it fades through alpha with coverage,
	/// or else through a per-pixel hash of gl_FragCoord that discards fragments. globalTexel.r
	/// times 2 leaves color unchanged at 0.5.
	/// </summary>
	private const string ObjectFragment = ObjectMixFragment +
		"in vec3 vNormal;\r\n" +
		"in vec2 vUv;\r\n" +
		"uniform sampler2D uTexture;\r\n" +
		"uniform float uTextured;\r\n" +
		"uniform float uAlphaCut;\r\n" +
		"uniform float uFoliage;\r\n" +
		"uniform float uCoverage;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"uniform vec3 uEye;\r\n" +
		"in vec3 vWorld;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  vec3 color = vec3(0.46, 0.44, 0.40);\r\n" +
		"  float alpha = 1.0;\r\n" +
		"  bool coverage = uCoverage > 0.5 && uFoliage > 0.5;\r\n" +
		"  if (uTextured > 0.5) {\r\n" +
		"    vec4 texel = uMix > 0.5 ? mixedTexel(uTexture, vUv) : texture(uTexture, vUv);\r\n" +
		"    if (coverage && uAlphaCut > 0.0) {\r\n" +
		"      // Blattrand über ein Pixel geglättet, die Deckung verteilt Alpha-to-Coverage auf die Proben\r\n" +
		"      alpha = clamp((texel.a - uAlphaCut) / max(fwidth(texel.a), 0.0001) + 0.5, 0.0, 1.0);\r\n" +
		"      if (alpha <= 0.0) { discard; }\r\n" +
		"    } else if (uAlphaCut > 0.0 && texel.a < uAlphaCut) { discard; }\r\n" +
		"    color = texel.bgr;\r\n" +
		"  }\r\n" +
		"  vec3 normal = normalize(vNormal);\r\n" +
		"  if (uMix > 0.5 && uHasGlobal > 0.5) {\r\n" +
		"    // globalTex liegt wie alle Texturen als BGRA vor: r = Blau, g = Grün, a = Alpha\r\n" +
		"    vec4 globalTexel = texture(uGlobal, vUv2);\r\n" +
		"    color *= globalTexel.r * 2.0;\r\n" +
		"    normal = globalNormal(normal, vec2(globalTexel.a, globalTexel.g) * 2.0 - 1.0, vWorld);\r\n" +
		"  }\r\n" +
		"  if (uFoliage > 0.5) {\r\n" +
		"    // Zur Kamera hin ein Punktmuster, sonst versperrt der nächste Busch die Sicht\r\n" +
		"    float keep = smoothstep(6.0, 30.0, distance(vWorld, uEye));\r\n" +
		"    if (coverage) {\r\n" +
		"      alpha *= keep;\r\n" +
		"    } else {\r\n" +
		"      float noise = fract(52.9829189 * fract(dot(gl_FragCoord.xy, vec2(0.06711056, 0.00583715))));\r\n" +
		"      if (noise > keep) { discard; }\r\n" +
		"    }\r\n" +
		"  }\r\n" +
		"  // Laub lässt Licht durch und die Blätter stehen kreuz und quer: weniger Unterschied zwischen Licht- und Schattenseite\r\n" +
		"  float light = abs(dot(normal, uLight));\r\n" +
		"  float shade = uFoliage > 0.5 ? 0.85 + 0.4 * light : 0.55 + 0.7 * light;\r\n" +
		"  result = vec4(min(color * shade, vec3(1.0)), alpha);\r\n" +
		"  result.rgb = scene(result.rgb);\r\n" +
		"}";

	/// <summary>
	/// Trees take their color per instance from aColor, with no texture. As with foliage in
	/// ObjectFragment, they thin out with a per-pixel hash near the eye, fully removed within 5
	/// units and fully kept beyond 28.
	/// </summary>
	private const string TreeVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec3 aNormal;\r\n" +
		"layout(location = 3) in mat4 aInstance;\r\n" +
		"layout(location = 7) in vec3 aColor;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"out vec3 vNormal;\r\n" +
		"out vec3 vColor;\r\n" +
		"out vec3 vWorld;\r\n" +
		"void main() {\r\n" +
		"  vec4 world = aInstance * vec4(aPosition, 1.0);\r\n" +
		"  gl_Position = uViewProjection * world;\r\n" +
		"  vNormal = mat3(aInstance) * aNormal;\r\n" +
		"  vColor = aColor;\r\n" +
		"  vWorld = world.xyz;\r\n" +
		"}";

	private const string TreeFragment =
		"in vec3 vNormal;\r\n" +
		"in vec3 vColor;\r\n" +
		"in vec3 vWorld;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"uniform vec3 uEye;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  float keep = smoothstep(5.0, 28.0, distance(vWorld, uEye));\r\n" +
		"  float noise = fract(52.9829189 * fract(dot(gl_FragCoord.xy, vec2(0.06711056, 0.00583715))));\r\n" +
		"  if (noise > keep) { discard; }\r\n" +
		"  float shade = 0.55 + 0.7 * max(dot(normalize(vNormal), uLight), 0.0);\r\n" +
		"  result = vec4(min(vColor * shade, vec3(1.0)), 1.0);\r\n" +
		"  result.rgb = scene(result.rgb);\r\n" +
		"}";

	/// <summary>
	/// Passes effect vertices through unchanged apart from projection; their positions are already
	/// in world space.
	/// </summary>
	private const string EffectVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec2 aUv;\r\n" +
		"layout(location = 2) in vec3 aColor;\r\n" +
		"layout(location = 3) in vec2 aAmount;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"out vec2 vUv;\r\n" +
		"out vec3 vColor;\r\n" +
		"out vec2 vAmount;\r\n" +
		"void main() {\r\n" +
		"  gl_Position = uViewProjection * vec4(aPosition, 1.0);\r\n" +
		"  vUv = aUv;\r\n" +
		"  vColor = aColor;\r\n" +
		"  vAmount = aAmount;\r\n" +
		"}";

	/// <summary>
	/// Draws a soft disc: f is 1 at uv (0, 0) and falls to 0 at length 1, then is eased by the
	/// smoothstep cubic. For example, uv (0.5, 0) gives f = 0.5, which stays 0.5 after easing.
	/// Color is brightness times f, and alpha is opacity times f.
	/// </summary>
	private const string EffectFragment =
		"in vec2 vUv;\r\n" +
		"in vec3 vColor;\r\n" +
		"in vec2 vAmount;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  float f = max(0.0, 1.0 - length(vUv));\r\n" +
		"  f = f * f * (3.0 - 2.0 * f);\r\n" +
		"  result = vec4(vColor * vAmount.x * f, vAmount.y * f);\r\n" +
		"}";


	private const double GameMinAimRadius = 32;
	private const float BaseRadius = 50f;
	private const float BaseProgressInset = 3f;
	private const float BaseRingLift = 0.4f;
	private const float BaseRingPixels = 2.5f;
	private const float BaseProgressPixels = 4f;
	private const float BaseRingStrength = 0.85f;
	private const int BaseRingPieces = 128;
	private BaseCaptureTimeline? captureTimeline;

	public static readonly StyledProperty<MapScenery?> SceneryProperty =
		AvaloniaProperty.Register<Replay3DView, MapScenery?>(nameof(Scenery));
	private const int CompressedDxt1 = 0x83F0; // GL_COMPRESSED_RGB_S3TC_DXT1_EXT
	private const int CompressedDxt5 = 0x83F3; // GL_COMPRESSED_RGBA_S3TC_DXT5_EXT
	private const int TextureMaxLevel = 0x813D; // GL_TEXTURE_MAX_LEVEL
	private const float DetailFadeStart = 180f;
	private const float DetailFadeEnd = 260f;
	private const float AmbientStrength = 0.6f;
	private const float HazeLayer = 80f;
	private const float MinHazeShare = 0.1f;
	private const float WaterOpacity = 0.78f;
	private uint groundProgram, waterProgram, skyProgram;
	private uint groundColor, groundBlendA, groundBlendB, groundLayers, groundTiles, skyTexture;
	private uint waterVao, waterVbo, waterEbo, skyVao;
	private readonly List<(int, int, float, Vector3)> waterDraws = new();
	private MapScenery? uploadedScenery;
	private bool hasS3tc;
	private bool groundHasLayers;

	/// <summary>
	/// 1 / gl_FragCoord.w is the clip w, which is the view depth under a perspective projection.
	/// The first 60 units get no haze, and beyond that haze grows exponentially with density
	/// uHaze.a. For example, density 0.002 at depth 560 gives 1 - e^-1, about 0.63. scene tints
	/// before hazing; GroundFragment calls haze directly, so uTint does not reach the ground.
	/// </summary>
	private const string EnvironmentCode =
		"uniform vec4 uHaze; // Farbe, Dichte je Meter\r\n" +
		"uniform vec3 uTint;\r\n" +
		"vec3 haze(vec3 color) {\r\n" +
		"  float amount = 1.0 - exp(-uHaze.a * max(1.0 / gl_FragCoord.w - 60.0, 0.0));\r\n" +
		"  return mix(color, uHaze.rgb, amount);\r\n" +
		"}\r\n" +
		"vec3 scene(vec3 color) { return haze(color * uTint); }\r\n";

	private const string GroundVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"layout(location = 1) in vec3 aNormal;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"out vec3 vNormal;\r\n" +
		"out vec3 vWorld;\r\n" +
		"void main() {\r\n" +
		"  gl_Position = uViewProjection * vec4(aPosition, 1.0);\r\n" +
		"  vNormal = aNormal;\r\n" +
		"  vWorld = aPosition;\r\n" +
		"}";

	/// <summary>
	/// The map rectangle is divided into uChunks.x by uChunks.y cells. Each cell has a row in
	/// uLayers with three texels per layer: the u projection with its array layer in w (negative
	/// means unused), the v projection, and the layer's average color. Up to eight layer weights
	/// come from the RGBA channels of uBlendA and uBlendB. The detail is divided by the average
	/// color, so only its structure, clamped to 0.35–2.2, changes the color map. That change fades
	/// out between uFade.x and uFade.y distance from the eye.
	/// </summary>
	private const string GroundFragment =
		"in vec3 vNormal;\r\n" +
		"in vec3 vWorld;\r\n" +
		"uniform sampler2D uColor;\r\n" +
		"uniform sampler2D uBlendA;\r\n" +
		"uniform sampler2D uBlendB;\r\n" +
		"uniform sampler2D uLayers;\r\n" +
		"uniform highp sampler2DArray uTiles;\r\n" +
		"uniform vec4 uRect;    // Westrand, Südrand, 1/Breite, 1/Tiefe\r\n" +
		"uniform vec3 uChunks;  // Kacheln nach Osten, nach Norden, Pixel der Mischkarte je Kachel\r\n" +
		"uniform vec2 uHas;     // Farbkarte, Schichten\r\n" +
		"uniform vec2 uFade;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"uniform vec3 uSun;\r\n" +
		"uniform vec3 uAmbient;\r\n" +
		"uniform vec3 uEye;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  vec2 at = (vWorld.xz - uRect.xy) * uRect.zw;\r\n" +
		"  vec3 color = vec3(0.40, 0.41, 0.35);\r\n" +
		"  if (uHas.x > 0.5) {\r\n" +
		"    color = texture(uColor, vec2(at.x, 1.0 - at.y)).rgb; // Zeile 0 der Farbkarte ist Norden\r\n" +
		"  }\r\n" +
		"  // Ableitungen vor der Verzweigung: Darin sind sie nicht definiert\r\n" +
		"  vec3 dx = dFdx(vWorld);\r\n" +
		"  vec3 dy = dFdy(vWorld);\r\n" +
		"  float near = uHas.y * (1.0 - smoothstep(uFade.x, uFade.y, distance(vWorld, uEye)));\r\n" +
		"  if (near > 0.0) {\r\n" +
		"    vec2 chunk = at * uChunks.xy;\r\n" +
		"    vec2 cell = clamp(floor(chunk), vec2(0.0), uChunks.xy - 1.0);\r\n" +
		"    // Nicht über den Rand der Kachel filtern: Nebenan stehen die Kanäle für andere Texturen\r\n" +
		"    vec2 inside = clamp(chunk - cell, 0.5 / uChunks.z, 1.0 - 0.5 / uChunks.z);\r\n" +
		"    vec2 blendAt = (cell + inside) / uChunks.xy;\r\n" +
		"    vec4 first = textureLod(uBlendA, blendAt, 0.0);\r\n" +
		"    vec4 second = textureLod(uBlendB, blendAt, 0.0);\r\n" +
		"    int row = int(cell.y) * int(uChunks.x) + int(cell.x);\r\n" +
		"    vec3 detail = vec3(0.0);\r\n" +
		"    vec3 average = vec3(0.0);\r\n" +
		"    for (int i = 0; i < 8; i++) {\r\n" +
		"      float weight = i < 4 ? first[i] : second[i - 4];\r\n" +
		"      if (weight < 0.01) { continue; }\r\n" +
		"      vec4 u = texelFetch(uLayers, ivec2(3 * i, row), 0);\r\n" +
		"      if (u.w < 0.0) { continue; }\r\n" +
		"      vec4 v = texelFetch(uLayers, ivec2(3 * i + 1, row), 0);\r\n" +
		"      vec2 uv = vec2(dot(u.xyz, vWorld), dot(v.xyz, vWorld));\r\n" +
		"      vec2 uvDx = vec2(dot(u.xyz, dx), dot(v.xyz, dx));\r\n" +
		"      vec2 uvDy = vec2(dot(u.xyz, dy), dot(v.xyz, dy));\r\n" +
		"      detail += weight * textureGrad(uTiles, vec3(uv, u.w), uvDx, uvDy).bgr; // TextureImage liegt als BGRA im Speicher\r\n" +
		"      average += weight * texelFetch(uLayers, ivec2(3 * i + 2, row), 0).rgb;\r\n" +
		"    }\r\n" +
		"    if (average.g > 0.0) {\r\n" +
		"      vec3 structure = clamp(detail / max(average, vec3(0.02)), 0.35, 2.2);\r\n" +
		"      color *= mix(vec3(1.0), structure, near);\r\n" +
		"    }\r\n" +
		"  }\r\n" +
		"  vec3 lit = color * (uAmbient + uSun * max(dot(normalize(vNormal), uLight), 0.0));\r\n" +
		"  result = vec4(haze(min(lit, vec3(1.0))), 1.0);\r\n" +
		"}";

	/// <summary>
	/// Water is a flat surface: the vertices supply only x and z, and every point gets the same
	/// height uHeight.
	/// </summary>
	private const string WaterVertex =
		"layout(location = 0) in vec2 aPosition;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"uniform float uHeight;\r\n" +
		"out vec3 vWorld;\r\n" +
		"void main() {\r\n" +
		"  vWorld = vec3(aPosition.x, uHeight, aPosition.y);\r\n" +
		"  gl_Position = uViewProjection * vec4(vWorld, 1.0);\r\n" +
		"}";

	/// <summary>
	/// grazing is (1 - view.y)^4, so it is near 0 looking straight down and 1 along the horizon.
	/// For example, view.y 0.5 gives 0.0625. As it grows, the color leans toward uHaze.rgb and the
	/// opacity rises from uOpacity toward 0.96.
	/// </summary>
	private const string WaterFragment =
		"in vec3 vWorld;\r\n" +
		"uniform vec3 uColor;\r\n" +
		"uniform vec3 uEye;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"uniform vec3 uSun;\r\n" +
		"uniform vec3 uAmbient;\r\n" +
		"uniform float uOpacity;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  vec3 view = normalize(uEye - vWorld);\r\n" +
		"  float grazing = pow(1.0 - clamp(view.y, 0.0, 1.0), 4.0);\r\n" +
		"  vec3 lit = uColor * (uAmbient + uSun * max(uLight.y, 0.0));\r\n" +
		"  vec3 color = mix(min(lit, vec3(1.0)), uHaze.rgb, 0.65 * grazing);\r\n" +
		"  result = vec4(haze(color), mix(uOpacity, 0.96, grazing));\r\n" +
		"}";

	/// <summary>
	/// Builds one triangle covering the whole screen from gl_VertexID alone: vertex 0 is (-1, -1),
	/// 1 is (3, -1) and 2 is (-1, 3). A draw of three vertices needs no vertex buffer, and the
	/// depth written is 0 in NDC.
	/// </summary>
	private const string SkyVertex =
		"out vec2 vNdc;\r\n" +
		"void main() {\r\n" +
		"  vec2 corner = vec2(float(gl_VertexID == 1) * 4.0 - 1.0, float(gl_VertexID == 2) * 4.0 - 1.0);\r\n" +
		"  vNdc = corner;\r\n" +
		"  gl_Position = vec4(corner, 0.0, 1.0);\r\n" +
		"}";

	/// <summary>
	/// Each pixel's view direction is rebuilt from its NDC position, the camera axes and uTan.
	/// Without a sky image the color blends from uHaze.rgb at the horizon to a bluer zenith by
	/// direction.y up to 0.7, plus a narrow sun glow from the 48th power of the angle to
	/// uSunDirection. With an image, uToImage turns the direction into longitude and latitude
	/// texture coordinates.
	/// </summary>
	private const string SkyFragment =
		"in vec2 vNdc;\r\n" +
		"uniform sampler2D uSky;\r\n" +
		"uniform float uHasSky;\r\n" +
		"uniform vec3 uRight;\r\n" +
		"uniform vec3 uUp;\r\n" +
		"uniform vec3 uForward;\r\n" +
		"uniform vec2 uTan;\r\n" +
		"uniform mat4 uToImage;\r\n" +
		"uniform vec3 uSunDirection;\r\n" +
		"out vec4 result;\r\n" +
		"void main() {\r\n" +
		"  vec3 direction = normalize(uForward + uRight * (vNdc.x * uTan.x) + uUp * (vNdc.y * uTan.y));\r\n" +
		"  vec3 color;\r\n" +
		"  if (uHasSky > 0.5) {\r\n" +
		"    vec3 local = (uToImage * vec4(direction, 0.0)).xyz;\r\n" +
		"    float u = (degrees(atan(local.z, local.x)) - 92.5) / 360.0;\r\n" +
		"    float v = 0.757 - degrees(asin(clamp(local.y, -1.0, 1.0))) / 90.0 * 0.821;\r\n" +
		"    color = textureLod(uSky, vec2(u, clamp(v, 0.002, 0.998)), 0.0).rgb;\r\n" +
		"  } else {\r\n" +
		"    vec3 zenith = uHaze.rgb * vec3(0.52, 0.66, 0.88);\r\n" +
		"    color = mix(uHaze.rgb, zenith, smoothstep(0.0, 0.7, direction.y));\r\n" +
		"    color += vec3(1.0, 0.95, 0.85) * 0.35 * pow(max(dot(direction, uSunDirection), 0.0), 48.0);\r\n" +
		"  }\r\n" +
		"  result = vec4(min(color, vec3(1.0)), 1.0);\r\n" +
		"}";

	private IReadOnlyList<KillNotice>? kills;
	private IReadOnlyList<DamageEntry>? damageLog;

	private const float BorderShow = 60f;
	private const float BorderReach = 90f;
	private const float BorderStep = 3f;
	private const float BorderPixels = 3f;

	public static readonly StyledProperty<HeatTexture?> HeatProperty =
		AvaloniaProperty.Register<Replay3DView, HeatTexture?>(nameof(Heat));
	public static readonly StyledProperty<int> OwnTeamProperty =
		AvaloniaProperty.Register<Replay3DView, int>(nameof(OwnTeam));
	/// <summary>
	/// Registered with a getter only and backed by groundHover, so bindings can read GroundHover
	/// but cannot set it through the property system.
	/// </summary>
	public static readonly DirectProperty<Replay3DView, GroundHover?> GroundHoverProperty =
		AvaloniaProperty.RegisterDirect<Replay3DView, GroundHover?>(nameof(GroundHover), view => view.groundHover);
	/// <summary>
	/// Static initializers run in textual order, so these handlers must stay below the properties
	/// they subscribe to, or Changed would be read on a null field. The handlers are registered per
	/// class, so every instance requests a new frame when its own Heat, OwnTeam or Scenery changes.
	/// </summary>
	private static readonly IDisposable heatRedraw =
		HeatProperty.Changed.AddClassHandler<Replay3DView>((view, _) => view.RequestNextFrameRendering());
	private static readonly IDisposable ownTeamRedraw =
		OwnTeamProperty.Changed.AddClassHandler<Replay3DView>((view, _) => view.RequestNextFrameRendering());
	private static readonly IDisposable sceneryRedraw = SceneryProperty.Changed.AddClassHandler<Replay3DView>((view, _) => view.RequestNextFrameRendering());
	private const float HeatOpacity = 0.85f;
	private const float HeatDim = 0.22f;
	private const float OverviewDistance = 2.1f;
	private const float OverviewPitch = 0.95f;
	private uint heatProgram;
	private uint heatTexture;
	private HeatTexture? uploadedHeat;
	private GroundHover? groundHover;
	private Point? groundPointer;
	private bool groundHandlers;
	private MapTerrain? overviewTerrain;

	/// <summary>
	/// The heat overlay reuses world positions, so it can draw over the same terrain geometry, and
	/// the fragment shader looks up heat by world x and z.
	/// </summary>
	private const string HeatVertex =
		"layout(location = 0) in vec3 aPosition;\r\n" +
		"uniform mat4 uViewProjection;\r\n" +
		"out vec3 vWorld;\r\n" +
		"void main() {\r\n" +
		"  gl_Position = uViewProjection * vec4(aPosition, 1.0);\r\n" +
		"  vWorld = aPosition;\r\n" +
		"}";

	/// <summary>
	/// bicubic gets a cubic B-spline filter from four bilinear fetches by placing each fetch
	/// between two texels in proportion to their weights; uSize is the texture size in texels. The
	/// normal comes from screen-space derivatives of vWorld, giving flat facets whatever the vertex
	/// normals are. The output alpha is heat alpha plus uDim of the rest, so a cell with no heat
	/// still gets a 0.22 dark veil at HeatDim.
	/// </summary>
	private const string HeatFragment =
		"in vec3 vWorld;\r\n" +
		"uniform sampler2D uHeat;\r\n" +
		"uniform vec4 uHeatRect; // Westrand, Südrand, 1/Breite, 1/Höhe\r\n" +
		"uniform vec2 uSize;\r\n" +
		"uniform float uSmooth;\r\n" +
		"uniform float uOpacity;\r\n" +
		"uniform float uDim;\r\n" +
		"uniform vec3 uLight;\r\n" +
		"out vec4 result;\r\n" +
		"vec4 cubic(float v) {\r\n" +
		"  vec4 n = vec4(1.0, 2.0, 3.0, 4.0) - v;\r\n" +
		"  vec4 s = n * n * n;\r\n" +
		"  float x = s.x;\r\n" +
		"  float y = s.y - 4.0 * s.x;\r\n" +
		"  float z = s.z - 4.0 * s.y + 6.0 * s.x;\r\n" +
		"  float w = 6.0 - x - y - z;\r\n" +
		"  return vec4(x, y, z, w) / 6.0;\r\n" +
		"}\r\n" +
		"vec4 bicubic(vec2 uv) {\r\n" +
		"  vec2 at = uv * uSize - 0.5;\r\n" +
		"  vec2 f = fract(at);\r\n" +
		"  at -= f;\r\n" +
		"  vec4 xc = cubic(f.x);\r\n" +
		"  vec4 yc = cubic(f.y);\r\n" +
		"  vec4 c = at.xxyy + vec2(-0.5, 1.5).xyxy;\r\n" +
		"  vec4 s = vec4(xc.xz + xc.yw, yc.xz + yc.yw);\r\n" +
		"  vec4 offset = (c + vec4(xc.yw, yc.yw) / s) / uSize.xxyy;\r\n" +
		"  vec4 s0 = texture(uHeat, offset.xz);\r\n" +
		"  vec4 s1 = texture(uHeat, offset.yz);\r\n" +
		"  vec4 s2 = texture(uHeat, offset.xw);\r\n" +
		"  vec4 s3 = texture(uHeat, offset.yw);\r\n" +
		"  float sx = s.x / (s.x + s.y);\r\n" +
		"  float sy = s.z / (s.z + s.w);\r\n" +
		"  return mix(mix(s3, s2, sx), mix(s1, s0, sx), sy);\r\n" +
		"}\r\n" +
		"void main() {\r\n" +
		"  vec2 uv = (vWorld.xz - uHeatRect.xy) * uHeatRect.zw;\r\n" +
		"  if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0) { discard; }\r\n" +
		"  vec4 heat = uSmooth > 0.5 ? bicubic(uv) : texture(uHeat, uv);\r\n" +
		"  // Hänge bleiben auch unter kräftiger Farbe erkennbar; die Normale kommt aus der Fläche selbst\r\n" +
		"  vec3 normal = normalize(cross(dFdx(vWorld), dFdy(vWorld)));\r\n" +
		"  float shade = 0.78 + 0.32 * abs(dot(normal, uLight));\r\n" +
		"  float alpha = heat.a * uOpacity;\r\n" +
		"  result = vec4(min(heat.rgb * uOpacity * shade, vec3(1.0)), alpha + uDim * (1.0 - alpha));\r\n" +
		"}";

	/// <summary>
	/// Has to equal the location of aUv2 in ObjectVertex, 7, which follows the four locations taken
	/// by aInstance.
	/// </summary>
	private const uint SecondUvAttribute = 7;
	/// <summary>
	/// Texture units for the extra samplers of ObjectMixFragment and the global texture, numbered
	/// from 1 upward.
	/// </summary>
	private const int Tile1Unit = 1;
	private const int Tile2Unit = 2;
	private const int MaskUnit = 3;
	private const int DirtUnit = 4;
	private const int GlobalUnit = 5;

	/// <summary>
	/// With uMix above 1.5 the first texture is multiplied by uTile1 sampled at the second uv,
	/// times 2, so 0.5 leaves it unchanged. Otherwise three tinted tiles are weighted by the mask's
	/// blue, green and the remainder, each times its tile's alpha. The three squarings raise the
	/// weights to the 8th power, sharpening transitions: 0.6 against 0.4 becomes about 0.96 against
	/// 0.04. If every weight is zero, tile0 alone is used. The dirt is blended by mask.r, mapped to
	/// -1..1.
	/// </summary>
	private const string ObjectMixFragment =
		"in vec2 vUv2;\r\n" +
		"uniform float uMix;\r\n" +
		"uniform sampler2D uTile1;\r\n" +
		"uniform sampler2D uTile2;\r\n" +
		"uniform sampler2D uMask;\r\n" +
		"uniform sampler2D uDirt;\r\n" +
		"uniform vec4 uTint0;\r\n" +
		"uniform vec4 uTint1;\r\n" +
		"uniform vec4 uTint2;\r\n" +
		"uniform vec2 uTileScale;\r\n" +
		"uniform vec4 uMaskRect;\r\n" +
		"uniform float uDirtStrength;\r\n" +
		"uniform sampler2D uGlobal;\r\n" +
		"uniform float uHasGlobal;\r\n" +
		"// Normalenkarte von globalTex (Alpha = x, Grün = y) über einen Tangentenrahmen aus den Bildableitungen des zweiten UV-Satzes; ohne nutzbare\r\n" +
		"// Ableitungen (kein zweiter UV-Satz) bleibt die Normale\r\n" +
		"vec3 globalNormal(vec3 n, vec2 xy, vec3 world) {\r\n" +
		"  vec3 dp1 = dFdx(world);\r\n" +
		"  vec3 dp2 = dFdy(world);\r\n" +
		"  vec2 duv1 = dFdx(vUv2);\r\n" +
		"  vec2 duv2 = dFdy(vUv2);\r\n" +
		"  vec3 dp2perp = cross(dp2, n);\r\n" +
		"  vec3 dp1perp = cross(n, dp1);\r\n" +
		"  vec3 t = dp2perp * duv1.x + dp1perp * duv2.x;\r\n" +
		"  vec3 b = dp2perp * duv1.y + dp1perp * duv2.y;\r\n" +
		"  float size = max(dot(t, t), dot(b, b));\r\n" +
		"  if (size < 1e-20) { return n; }\r\n" +
		"  float scale = inversesqrt(size);\r\n" +
		"  float z = sqrt(max(0.0, 1.0 - dot(xy, xy)));\r\n" +
		"  return normalize(t * scale * xy.x + b * scale * xy.y + n * z);\r\n" +
		"}\r\n" +
		"vec4 mixedTexel(sampler2D first, vec2 uv) {\r\n" +
		"  if (uMix > 1.5) {\r\n" +
		"    vec4 one = texture(first, uv);\r\n" +
		"    return vec4(min(one.rgb * texture(uTile1, vUv2).rgb * 2.0, vec3(1.0)), one.a);\r\n" +
		"  }\r\n" +
		"  vec2 tileUv = uv * uTileScale;\r\n" +
		"  vec4 tile0 = texture(first, tileUv) * uTint0.bgra;\r\n" +
		"  vec4 tile1 = texture(uTile1, tileUv) * uTint1.bgra;\r\n" +
		"  vec4 tile2 = texture(uTile2, tileUv) * uTint2.bgra;\r\n" +
		"  vec4 mask = texture(uMask, vUv2 * uMaskRect.xy + uMaskRect.zw);\r\n" +
		"  vec3 weight = vec3(mask.b, mask.g, clamp(1.0 - mask.b - mask.g, 0.0, 1.0)) * vec3(tile0.a, tile1.a, tile2.a);\r\n" +
		"  weight *= weight;\r\n" +
		"  weight *= weight;\r\n" +
		"  weight *= weight;\r\n" +
		"  float sum = weight.x + weight.y + weight.z;\r\n" +
		"  weight = sum > 1e-12 ? weight / sum : vec3(1.0, 0.0, 0.0);\r\n" +
		"  vec4 mixed = tile0 * weight.x + tile1 * weight.y + tile2 * weight.z;\r\n" +
		"  if (uDirtStrength > 0.0) {\r\n" +
		"    float amount = mask.r * 2.0 - 1.0;\r\n" +
		"    float height = mixed.a;\r\n" +
		"    float edge = clamp(amount * 10.0, 0.0, 1.0) * (2.0 * height - 1.0) + (1.0 - height);\r\n" +
		"    float share = clamp((amount * amount - edge) * uDirtStrength * 6.0 + amount * amount, 0.0, 1.0);\r\n" +
		"    vec4 dirt = texture(uDirt, tileUv);\r\n" +
		"    mixed.rgb = mix(mixed.rgb, dirt.rgb, share * dirt.a);\r\n" +
		"  }\r\n" +
		"  return vec4(mixed.rgb, 1.0);\r\n" +
		"}\r\n";

	private readonly List<uint> secondUvBuffers = new();
	private DestructionState? destruction;
	private MapObjectSet? destructionOf;
	public static readonly StyledProperty<ReplayScopeData?> ScopeDataProperty =
		AvaloniaProperty.Register<Replay3DView, ReplayScopeData?>(nameof(ScopeData));
	private AimCircle? aimCircle;
	private (object?, object?, double?) aimCircleFor;
	private const float ScopeTargetReach = 16f;
}

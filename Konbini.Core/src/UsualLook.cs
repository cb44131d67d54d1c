/*
 * Turns a preset XMP and its matching profile XMP into a color transform that is baked into a 3D
 * lookup grid and then sampled per pixel. Load reads both files. The constructor then pulls out
 * numeric settings and tone curves, checks that the preset names the profile's UUID, parses the
 * profile's two tables, rejects table, mask and local settings it cannot model, adds up grain and
 * blur, and hashes both files' bytes. Compile must run before Apply: it runs Evaluate at every
 * grid node and stores the grid once, and Apply interpolates that grid. Curve supplies the
 * monotone tone curves used in the chain.
 */
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;

namespace Konbini.Core;

public sealed class UsualLook : IPhotoLook
{
    public const string Fidelity = "approximate: camera baseline, profile ordering, HSL/curves, saturation refinement, texture, blur, grain, noise and lens correction are not Adobe-qualified";
    public string Id => "the-usual"; public float Grain { get; } public float Blur { get; } public string ProfileId { get; }
    public string PresetHash { get; }
    public string ProfileHash { get; }

    static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";
    private readonly Dictionary<string, float> preset, profile;
    private readonly Curve[] presetCurves, profileCurves;
    private readonly BigTable rgb, hsv;
    private float profileAmount;
    private Vector3[]? combined;
    private int resolution = 33;
    private bool encodedGrid;

    /// <summary>
    /// Refuses files over 64L&lt;&lt;20 bytes (67,108,864) and prohibits DTDs with no resolver.
    /// Takes the first element whose local name is Description in any namespace. Returns the raw
    /// bytes as well, so the hashes cover exactly what was parsed.
    /// </summary>
    internal static (XElement Description, byte[] Bytes) Xmp(string path)
    {
        if(new FileInfo(path).Length is>64L<<20)throw new InvalidDataException("profile file is too large");var b=File.ReadAllBytes(path);using var m=new MemoryStream(b);var s=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null};using var r=System.Xml.XmlReader.Create(m,s);return(XDocument.Load(r).Descendants().FirstOrDefault(e=>e.Name.LocalName=="Description")??throw new InvalidDataException("invalid profile XMP"),b);
    }
    private UsualLook(XElement presetXmp, XElement profileXmp, byte[] presetBytes, byte[] profileBytes)
    {
        preset = Numbers(presetXmp); profile = Numbers(profileXmp);
        presetCurves = ReadCurves(presetXmp); profileCurves = ReadCurves(profileXmp);
        // The first child of the preset's Look element carries the profile UUID and blend Amount;
        // if there is none, loading throws.
        var look = presetXmp.Element(Crs + "Look")?.Elements().FirstOrDefault() ?? throw new InvalidDataException("preset does not reference a color profile");
        ProfileId = Attr(look, "UUID");
        if (!ProfileId.Equals(Attr(profileXmp, "UUID"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("preset/profile identities do not match");
        // Amount defaults to 1. In Evaluate, 0.5 lands halfway between the gamma-encoded color and
        // the RGB table's output.
        profileAmount = Number(look, "Amount", 1);
        // RGBTable and LookTable hold a suffix, and the table data is read from the attribute
        // named "Table_" plus that suffix.
        rgb = BigTable.Parse(Attr(profileXmp, "Table_" + Attr(profileXmp, "RGBTable")), Attr(profileXmp, "RGBTable"));
        hsv = BigTable.Parse(Attr(profileXmp, "Table_" + Attr(profileXmp, "LookTable")), Attr(profileXmp, "LookTable"));
        // Exactly one table configuration is accepted; any other throws before any table or curve
        // is used.
        if (rgb.Type != 1 || rgb.Dimensions != 3 || rgb.Primaries != 2 || rgb.Gamma != 2 || hsv.Type != 0) throw new InvalidDataException("unsupported color-table configuration");
        // Every table carried by the preset must be type 3 and disabled, so no preset table enters
        // Evaluate.
        foreach (var a in presetXmp.Attributes().Where(a => a.Name.LocalName.StartsWith("Table_")))
        {
            var t = BigTable.Parse(a.Value, a.Name.LocalName[6..]); if (t.Type != 3 || !t.DisabledFilter) throw new InvalidDataException("unsupported active filter in this preset");
        }
        // Only corrections with CorrectionActive true are checked; inactive ones add no grain or
        // blur and raise no errors.
        foreach (var c in presetXmp.Descendants(Crs + "MaskGroupBasedCorrections")
            .SelectMany(e => e.Descendants().Where(a => Attr(a, "What") == "Correction")).Where(c => Bool(c, "CorrectionActive")))
        {
            foreach (var m in c.Descendants().Where(e => Attr(e, "What").StartsWith("Mask/")))
            {
                var what = Attr(m, "What");
                if (what == "Mask/RangeMask")
                {
                    var r = m.Descendants().FirstOrDefault(e => e.Attribute(Crs + "LumRange") is not null);
                    // A range mask passes only when LumRange is exactly 0 0 1 1. A missing range
                    // or any other values throw, and non-numeric values make float.Parse throw.
                    if (r is null || !Attr(r,"LumRange").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v=>float.Parse(v,CultureInfo.InvariantCulture)).SequenceEqual(new[]{0f,0,1,1}))throw new InvalidDataException("unsupported active luminance mask");
                }
                else if(what=="Mask/Gradient")
                {
                    float sx=Number(m,"ZeroX"),sy=Number(m,"ZeroY"),dx=Number(m,"FullX")-sx,dy=Number(m,"FullY")-sy;
                    // The squared length is the divisor below, so a near-zero length is rejected
                    // first.
                    if(dx*dx+dy*dy<1e-12)throw new InvalidDataException("degenerate mask gradient");
                    // Projects each unit-square corner onto the gradient as t = dot(corner - zero,
                    // d) / |d|², and every corner needs t >= 1. Example: zero (0,-2) and full
                    // (0,-1) give d = (0,1), so the corners score 2, 2, 3 and 3 and are accepted.
                    foreach(var corner in new[]{Vector2.Zero,Vector2.UnitX,Vector2.UnitY,Vector2.One})
                        if((Vector2.Dot(corner-new Vector2(sx,sy),new Vector2(dx,dy))/(dx*dx+dy*dy))<1)throw new InvalidDataException("non-global active gradient requires the next mask engine");
                }
                else throw new InvalidDataException("unsupported active mask");
                if (Bool(m,"MaskInverted")) throw new InvalidDataException("inverted masks are not implemented");
            }
            // Any nonzero Local value outside the three listed names throws; values that do not
            // parse are ignored.
            foreach (var a in c.Attributes().Where(a => a.Name.LocalName.StartsWith("Local")))
            {
                if (float.TryParse(a.Value, CultureInfo.InvariantCulture, out var x) && x is not 0 &&
                    a.Name.LocalName is not ("LocalSharpness" or "LocalGrain" or "LocalCurveRefineSaturation"))
                    throw new InvalidDataException("unsupported active local operation: " + a.Name.LocalName);
            }
            // Sums across active corrections, scaled by CorrectionAmount (default 1). LocalGrain
            // 20 at amount 0.5 adds 10.
            Grain += Number(c, "LocalGrain") * Number(c, "CorrectionAmount", 1);
            // Only negative sharpness becomes blur: -30 at amount 1 adds 30, while positive values
            // add 0.
            Blur += Math.Max(0, -Number(c, "LocalSharpness")) * Number(c, "CorrectionAmount", 1);
        }
        // Uppercase hex SHA-256 of the exact bytes read from each file.
        PresetHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(presetBytes));
        ProfileHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(profileBytes));
    }
    public static UsualLook Load(string preset, string profile)
    {
        var (presetXmp, presetBytes) = Xmp(preset); var (profileXmp, profileBytes) = Xmp(profile); return new(presetXmp, profileXmp, presetBytes, profileBytes);
    }
    /// <summary>
    /// Looks only in the Crs namespace; a missing attribute yields "", so Number falls back and
    /// Bool returns false.
    /// </summary>
    private static string Attr(XElement element, string key) => (string?)element.Attribute(Crs + key) ?? "";
    private static float Number(XElement e, string key, float fallback = 0) =>
        float.TryParse(Attr(e, key), CultureInfo.InvariantCulture, out var v) ? v : fallback;
    private static bool Bool(XElement e, string key) => bool.TryParse(Attr(e, key), out var v) && v;
    /// <summary>
    /// Keeps only Crs attributes that parse as invariant floats; other attributes are dropped
    /// silently.
    /// </summary>
    private static Dictionary<string, float> Numbers(XElement e) =>
        e.Attributes().Where(a => a.Name.Namespace == Crs && float.TryParse(a.Value,CultureInfo.InvariantCulture,out _))
         .ToDictionary(a => a.Name.LocalName, a => float.Parse(a.Value, CultureInfo.InvariantCulture));
    /// <summary>
    /// Index 0 is the master curve, then red, green and blue. A missing curve becomes the identity
    /// 0,0 to 255,255.
    /// </summary>
    private static Curve[] ReadCurves(XElement e) => new[] { "", "Red", "Green", "Blue" }.Select(s => e.Element(Crs + "ToneCurvePV2012" + s) is { } c
        ? new Curve(c.Descendants().Where(d => d.Name.LocalName == "li").Select(d => d.Value).ToArray()) : new Curve(new[] { "0,0", "255,255" })).ToArray();
    /// <summary>
    /// Hue centers in degrees, paired index by index with HueNames.
    /// </summary>
    static readonly float[] HueCenters={0,30,60,120,180,240,270,300};
    static readonly string[] HueNames={"Red","Orange","Yellow","Green","Aqua","Blue","Purple","Magenta"};
    /// <summary>
    /// Once a grid exists, later calls return at once, even with a different precisionCandidate.
    /// Cancelling makes Parallel.For throw before combined is set, so Compile can run again.
    /// </summary>
    public void Compile(System.Threading.CancellationToken cancellation=default,bool precisionCandidate=false)
    {
        if(combined!=null)return;
        resolution=precisionCandidate? 65:33;
        encodedGrid=precisionCandidate;
        // 33³ = 35,937 nodes, or 274,625 at 65. Node (r,g,b) is stored at (r*res+g)*res+b, and
        // each task writes only its own r slice.
        var work=new Vector3[resolution*resolution*resolution];
        System.Threading.Tasks.Parallel.For(0,resolution,new System.Threading.Tasks.ParallelOptions{CancellationToken=cancellation,MaxDegreeOfParallelism=Math.Min(8,Environment.ProcessorCount)},r=>{
        for(int g=0;g<resolution;g++)for(int b=0;b<resolution;b++){
            // At resolution 33, index 16 maps to 0.5.
            var c=new Vector3(r,g,b)/(resolution-1);
            // In precision mode the nodes are spaced in encoded values and decoded before
            // Evaluate, which matches Apply encoding its input before lookup.
            if(encodedGrid)c=new Vector3(ColorMath.Decode(c.X),ColorMath.Decode(c.Y),ColorMath.Decode(c.Z));
            work[(r*resolution+g)*resolution+b]=Evaluate(c);
        }
        });
        combined=work;
    }
    public Vector3 Apply(Vector3 linear)
    {
        if (combined is null) throw new InvalidOperationException("look must be compiled before rendering");
        // The standard grid is indexed by linear values, so inputs outside [0,1] are clamped to
        // the grid edge.
        var encoded = encodedGrid
            ? new Vector3(ColorMath.Encode(linear.X), ColorMath.Encode(linear.Y), ColorMath.Encode(linear.Z))
            : Vector3.Clamp(linear, Vector3.Zero, Vector3.One);
        return BigTable.Interpolate(combined, resolution, encoded);
    }
    /// <summary>
    /// Order: color conversion and HSV table, gamma 1.8 encoding and RGB table blend, profile HSL
    /// and curves, contrast, preset HSL and curves, saturation and vibrance, negative dehaze, then
    /// decoding and converting back.
    /// </summary>
    private Vector3 Evaluate(Vector3 linear)
    {
        var c=ColorMath.SrgbToProPhoto(linear);
        c=hsv.ApplyHsv(Vector3.Clamp(c,Vector3.Zero,Vector3.One));
        var encoded=ColorMath.Pow(c,1/1.8f);
        var tuned=rgb.ApplyRgb(encoded);
        c=ColorMath.Pow(Vector3.Clamp(encoded+profileAmount*(tuned-encoded),Vector3.Zero,Vector3.One),1.8f);
        c=ColorMath.Pow(c,1/1.8f);
        c=Curves(Hsl(c,Adjustment(profile)),profileCurves);
        // Contrast scales distance from 0.5 by 1 + Contrast2012/100 × 0.65. At 100 the slope is
        // 1.65, so 0.6 becomes 0.665.
        c=Vector3.Clamp((c-new Vector3(.5f))*(1+preset.GetValueOrDefault("Contrast2012")/100*.65f)+new Vector3(.5f),Vector3.Zero,Vector3.One);
        c=Curves(Hsl(c,Adjustment(preset)),presetCurves);
        var hsvColor=ColorMath.RgbToHsv(c);
        // Vibrance is weighted by 1 - S, so duller colors gain more. With S 0.2 and Vibrance 50
        // the factor is 1.4.
        hsvColor.Y=Math.Clamp(hsvColor.Y*(1+preset.GetValueOrDefault("Saturation")/100)*(1+preset.GetValueOrDefault("Vibrance")/100*(1-hsvColor.Y)),0,1);
        c=ColorMath.HsvToRgb(hsvColor);
        float dehaze=preset.GetValueOrDefault("Dehaze");
        // Only negative dehaze acts, moving toward white: -100 covers a tenth of the gap, so 0.5
        // becomes 0.55.
        if(dehaze<0)c+=-dehaze/1000*(Vector3.One-c);
        return Vector3.Clamp(ColorMath.ProPhotoToSrgb(ColorMath.Pow(c,1.8f)),Vector3.Zero,Vector3.One);
    }
    /// <summary>
    /// Each channel goes through its own curve first and then the master curve.
    /// </summary>
    private static Vector3 Curves(Vector3 x,Curve[] curves)=>new(curves[0].At(curves[1].At(x.X)),curves[0].At(curves[2].At(x.Y)),curves[0].At(curves[3].At(x.Z)));
    /// <summary>
    /// The channel index selects the prefix, so band 1 with channel 1 reads
    /// SaturationAdjustmentOrange.
    /// </summary>
    static readonly string[] ChannelNames={"HueAdjustment","SaturationAdjustment","LuminanceAdjustment"};
    /// <summary>
    /// Looks up an XMP adjustment by band and HslChannel index, so the same Hsl step serves the
    /// XMP values here and HslSettings.
    /// </summary>
    private static Func<int,int,float> Adjustment(Dictionary<string,float> values)=>(band,channel)=>values.GetValueOrDefault(ChannelNames[channel]+HueNames[band]);
    /// <summary>
    /// Each band's weight falls linearly to 0 at 45° of circular distance, and the result is a
    /// weighted average. At hue 45°, Orange and Yellow each weigh 0.667 and Red weighs 0. A hue
    /// average of 100 divided by 720 turns the hue by 50°.
    /// </summary>
    internal static Vector3 Hsl(Vector3 x,Func<int,int,float> values)
    {
        var hsv=ColorMath.RgbToHsv(x);float hue=0,sat=0,lum=0,weight=0;
        for(int i=0;i<HueNames.Length;i++)
        {
            float d=MathF.Abs(hsv.X*360-HueCenters[i]);d=MathF.Min(d,360-d);
            float w=Math.Max(0,1-d/45);weight+=w;
            hue+=w*values(i,0);
            sat+=w*values(i,1);
            lum+=w*values(i,2);
        }
        if(weight>0){hsv.X=ColorMath.Wrap(hsv.X+hue/weight/720);hsv.Y=Math.Clamp(hsv.Y*(1+sat/weight/100),0,1);hsv.Z=Math.Clamp(hsv.Z*(1+lum/weight/100),0,1);}
        return ColorMath.HsvToRgb(hsv);
    }
}
/// <summary>
/// Monotone cubic Hermite tone curve. The knot strings are 0 to 255 pairs scaled into 0 to 1.
/// </summary>
public sealed class Curve
{
    private readonly float[] x,y,d;
    public Curve(IEnumerable<string> knots) : this(Parse(knots)) { }
    private static IEnumerable<(float x,float y)> Parse(IEnumerable<string> knots)
    {
        var points=knots.Select(k=>k.Split(',').Select(v=>float.Parse(v,CultureInfo.InvariantCulture)/255).ToArray()).ToArray();
        // Needs at least two knots, each exactly two finite numbers.
        if(points.Length<2||points.Any(p=>p.Length!=2||p.Any(v=>!float.IsFinite(v))))throw new InvalidDataException("invalid tone curve");
        return points.Select(p=>(p[0],p[1]));
    }
    public Curve(IEnumerable<(float x,float y)> knots)
    {
        var p=knots.ToArray();
        if(p.Length<2||p.Any(q=>!float.IsFinite(q.x)||!float.IsFinite(q.y)))throw new InvalidDataException("invalid tone curve");
        x=p.Select(q=>q.x).ToArray();y=p.Select(q=>q.y).ToArray();
        d=new float[x.Length];
        var h=new float[x.Length-1];var s=new float[h.Length];
        // Knot x values must strictly increase; equal or decreasing x throws.
        for(int i=0;i<h.Length;i++){h[i]=x[i+1]-x[i];if(h[i]<=0)throw new InvalidDataException("unordered curve knots");s[i]=(y[i+1]-y[i])/h[i];}
        // With two knots both slopes equal the secant, giving a straight line.
        if(h.Length==1){d[0]=d[1]=s[0];return;}
        for(int i=1;i+1<x.Length;i++)
        {
            // A flat segment or a change of slope direction gets a zero tangent, so the curve does
            // not overshoot between knots.
            if(s[i-1]*s[i]<=0){d[i]=0;continue;}
            float a=2*h[i]+h[i-1],b=h[i]+2*h[i-1];
            // Weighted harmonic mean of neighbouring slopes. Equal spacing with slopes 1 and 3
            // gives 6/4 = 1.5.
            d[i]=(a+b)/(a/s[i-1]+b/s[i]);
        }
        // Three-point end tangent. It is zeroed if its sign differs from the first secant, and
        // capped at 3·m0 when the two secants differ in sign.
        float End(float h0,float h1,float m0,float m1)
        {
            float m=((2*h0+h1)*m0-h0*m1)/(h0+h1);
            if(Math.Sign(m)!=Math.Sign(m0))return 0;
            return Math.Sign(m0)!=Math.Sign(m1)&&Math.Abs(m)>Math.Abs(3*m0)?3*m0:m;
        }
        d[0]=End(h[0],h[1],s[0],s[1]);
        d[^1]=End(h[^1],h[^2],s[^1],s[^2]);
    }
    public float At(float value)
    {
        // Inputs outside the knot range hold the end values.
        value=Math.Clamp(value,x[0],x[^1]);
        int i=Array.BinarySearch(x,value);
        if(i>=0)return y[i];
        // A miss returns the complement of the insertion index, so ~i-1 is the left knot, kept in
        // range for a valid segment.
        i=Math.Clamp(~i-1,0,x.Length-2);
        float h=x[i+1]-x[i],t=(value-x[i])/h,t2=t*t,t3=t2*t;
        // Hermite basis on t in [0,1]; the result is clamped to [0,1].
        return Math.Clamp((2*t3-3*t2+1)*y[i]+(t3-2*t2+t)*h*d[i]+(-2*t3+3*t2)*y[i+1]+(t3-t2)*h*d[i+1],0,1);
    }
}

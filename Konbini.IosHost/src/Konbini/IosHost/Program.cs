/*
 * Runs in one of three modes picked by the arguments. "--app-icon" draws an icon and writes it as
 * PNGs at several sizes. "--icons" turns a JSON map of SVG-like shapes into 48-pixel PNGs.
 * Otherwise it holds an exclusive lock on a data root, passes each JSON line from standard input
 * to EditorHost, and stops the host when input ends.
 */
using System.Globalization;
using System.Text.Json;

namespace Konbini.IosHost;

internal class Program
{
	private static async Task Main(string[] args)
	{
		if (args.Length == 2 && args[0] == "--app-icon")
		{
			Directory.CreateDirectory(args[1]);
			foreach (var size in new[] { 16, 32, 64, 128, 256, 512, 1024 })
			{
				using var bitmap = new SkiaSharp.SKBitmap(size, size);
				using var canvas = new SkiaSharp.SKCanvas(bitmap);
				canvas.Clear(SkiaSharp.SKColors.Transparent);
				// Drawing uses a 128-unit design space, so at size 256 the scale is 2.
				canvas.Scale(size / 128f);
				using var background = new SkiaSharp.SKPaint { IsAntialias = true, Color = SkiaSharp.SKColors.White };
				canvas.DrawRoundRect(new SkiaSharp.SKRect(7, 7, 121, 121), 22, 22, background);
				canvas.Save();
				// Clipping to the same rounded rect keeps the letter and stripes inside the card
				// until Restore.
				canvas.ClipRoundRect(new SkiaSharp.SKRoundRect(new SkiaSharp.SKRect(7, 7, 121, 121), 22, 22), SkiaSharp.SKClipOperation.Intersect, true);
				// The background paint is recoloured and reused for the letter and both stripes.
				background.Color = SkiaSharp.SKColor.Parse("#08775e");
				// If the family lookup yields null, the default typeface is used.
				using var typeface = SkiaSharp.SKTypeface.FromFamilyName("Avenir Next", SkiaSharp.SKFontStyle.Bold) ?? SkiaSharp.SKTypeface.Default;
				using var font = new SkiaSharp.SKFont(typeface, 102, 1, 0);
				canvas.DrawText("k", 64, 100, SkiaSharp.SKTextAlign.Center, font, background);
				canvas.DrawRect(7, 106, 114, 9, background);
				background.Color = SkiaSharp.SKColor.Parse("#d8443e");
				canvas.DrawRect(7, 115, 114, 4, background);
				canvas.Restore();
				using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
				using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
				foreach (var baseSize in new[] { 16, 32, 128, 256, 512 })
				{
					if (size == baseSize)
					{
						File.WriteAllBytes(Path.Combine(args[1], $"icon_{baseSize}x{baseSize}.png"), data.ToArray());
					}
					if (size == baseSize * 2)
					{
						File.WriteAllBytes(Path.Combine(args[1], $"icon_{baseSize}x{baseSize}@2x.png"), data.ToArray());
					}
				}
			}
			return;
		}
		if (args.Length == 3 && args[0] == "--icons")
		{
			using var listing = JsonDocument.Parse(File.ReadAllText(args[1]));
			Directory.CreateDirectory(args[2]);
			// Each property name becomes the output file name, and its value is an array of [type,
			// attributes] pairs.
			foreach (var icon in listing.RootElement.EnumerateObject())
			{
				using var bitmap = new SkiaSharp.SKBitmap(48, 48);
				using var canvas = new SkiaSharp.SKCanvas(bitmap);
				canvas.Clear(SkiaSharp.SKColors.Transparent);
				// Scaling by 2 lets a 24-unit coordinate space fill the 48-pixel bitmap.
				canvas.Scale(2);
				using var paint = new SkiaSharp.SKPaint { IsAntialias = true, Color = SkiaSharp.SKColors.Black, Style = SkiaSharp.SKPaintStyle.Stroke, StrokeWidth = 1.8f, StrokeCap = SkiaSharp.SKStrokeCap.Round, StrokeJoin = SkiaSharp.SKStrokeJoin.Round };
				foreach (var element in icon.Value.EnumerateArray())
				{
					var type = element[0].GetString();
					var attrs = element[1];
					// A missing attribute counts as 0, except that a rect's missing corner radius
					// takes the other one's value, as in SVG; the invariant culture makes "1.5"
					// parse the same under any locale.
					float Attr(string key) => attrs.TryGetProperty(key, out var value) ? float.Parse(value.ToString(), CultureInfo.InvariantCulture) : 0;
					// Element types other than these four are skipped.
					switch (type)
					{
						case "path":
							// A path without "d" makes GetProperty throw, which ends this mode
							// with an exception.
							using (var path = SkiaSharp.SKPath.ParseSvgPathData(attrs.GetProperty("d").GetString()))
								canvas.DrawPath(path, paint);
							break;
						case "circle":
							canvas.DrawCircle(Attr("cx"), Attr("cy"), Attr("r"), paint);
							break;
						case "rect":
							// Width and height become right and bottom edges, so x=2 with width=20
							// gives a right edge of 22.
							canvas.DrawRoundRect(new SkiaSharp.SKRect(Attr("x"), Attr("y"), Attr("x") + Attr("width"), Attr("y") + Attr("height")), Attr(attrs.TryGetProperty("rx", out _) ? "rx" : "ry"), Attr(attrs.TryGetProperty("ry", out _) ? "ry" : "rx"), paint);
							break;
						case "line":
							canvas.DrawLine(Attr("x1"), Attr("y1"), Attr("x2"), Attr("y2"), paint);
							break;
					}
				}
				using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
				using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
				File.WriteAllBytes(Path.Combine(args[2], icon.Name + ".png"), data.ToArray());
			}
			return;
		}

		var dataIndex = Array.IndexOf(args, "--data-root");
		var dataRoot = dataIndex >= 0
			? Path.GetFullPath(args[dataIndex + 1])
			: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Konbini");
		Directory.CreateDirectory(dataRoot);
		// FileShare.None makes a second process opening the same lock fail, so only one session
		// uses a data root while this stream is held.
		using var sessionLock = new FileStream(Path.Combine(dataRoot, ".session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		var host = new EditorHost(dataRoot);
		while (await Console.In.ReadLineAsync() is { } line)
		{
			try
			{
				using var document = JsonDocument.Parse(line);
				// Clone keeps the element valid after the document is disposed.
				host.Accept(document.RootElement.Clone());
			}
			catch (Exception exception)
			{
				// An error from parsing or from Accept is reported with id 0, and reading carries
				// on.
				host.Write(new { id = 0, error = exception.Message });
			}
		}
		host.Stop();
	}
}

/// <summary>
/// Calls the callback synchronously on the reporting thread.
/// </summary>
internal sealed class ImmediateProgress<T>(Action<T> callback) : IProgress<T>
{
	public void Report(T value) => callback(value);
}

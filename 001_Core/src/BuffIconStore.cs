/*
 * Supplies reference signatures for buff icons by texture number and loads them in the background.
 * Get answers from the in-memory signature table. Otherwise it queues the texture and returns
 * null, so callers must ask again later. One worker task at a time drains the queue: it reads a
 * cached JPEG from disk or downloads it, then reduces it to an IconSignature. Failed textures are
 * timestamped and not queued again until the retry window passes. TexturesFor builds the candidate
 * texture list for a spell name.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using Core.Database;
using Microsoft.Extensions.Logging;

namespace Core;

/// <summary>
/// Эталоны иконок баффов для опознавания слота. Иконки берутся в качестве 56×56 по номеру текстуры,
/// кэшируются в папке <c>icons</c> и в фоне превращаются в <see cref="IconSignature"/>.
/// Иконка, которая не загрузилась, повторно запрашивается не раньше чем через 10 минут.
/// </summary>
public sealed class BuffIconStore(ILogger logger, IconDB iconDB, ForeverCatalog catalog, DataConfig dataConfig) {
	public const string CACHE_DIR = "icons";
	public const int ICON_SIZE = 56;
	private const int MAX_DB_TEXTURES = 3;
	private const int HTTP_TIMEOUT_S = 15;
	private const int RETRY_AFTER_MIN = 10;
	private static readonly HttpClient http = new() {Timeout = TimeSpan.FromSeconds(HTTP_TIMEOUT_S)};
	private readonly string dir = Path.Join(dataConfig.Root, CACHE_DIR);
	private readonly ConcurrentDictionary<int, IconSignature> signatures = new();
	private readonly ConcurrentDictionary<int, DateTime> failed = new();
	private readonly ConcurrentQueue<int> queue = new();
	/// <summary>
	/// Set of textures waiting or being loaded, so each texture sits in the queue at most once at a
	/// time.
	/// </summary>
	private readonly ConcurrentDictionary<int, byte> queued = new();
	/// <summary>
	/// Is 1 while a worker task runs and 0 otherwise; it is swapped with Interlocked so only one
	/// worker starts.
	/// </summary>
	private int running;

	/// <summary>Иконки имени: иконки Forever плюс до трёх самых частых для имени текстур из базы, без повторов.</summary>
	public int[] TexturesFor(string name) {
		int[] spells = catalog.IconsForEnglishName(name);
		// Ranks database textures by how often each is paired with this name and keeps the top
		// three.
		int[] dbc = iconDB.GetTexturesForSpellName(name).OrderByDescending(t => iconDB.NameTextureCount(name, t))
			.Take(MAX_DB_TEXTURES).ToArray();
		return spells.Concat(dbc).Distinct().ToArray();
	}

	public string IconUrl(int texture) => iconDB.GetIconUrl(texture, ICON_SIZE);

	public IconSignature Get(int texture) {
		if (signatures.TryGetValue(texture, out var s)) return s;
		// A failure 4 minutes ago still returns null without queuing; one 11 minutes ago is queued
		// again.
		if (failed.TryGetValue(texture, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(RETRY_AFTER_MIN)) return null;
		if (queued.TryAdd(texture, 0)) {
			queue.Enqueue(texture);
			// Starts a worker only when the flag was 0, so a running worker simply picks up the
			// new item.
			if (Interlocked.Exchange(ref running, 1) == 0) _ = Task.Run(Worker);
		}
		return null;
	}

	private async Task Worker() {
		try {
			while (queue.TryDequeue(out int texture)) {
				try {
					var sig = await Load(texture);
					if (sig != null) signatures[texture] = sig;
					else failed[texture] = DateTime.UtcNow;
				} finally {
					// Clearing the mark after every attempt lets a failed texture be queued again
					// once its retry window ends.
					queued.TryRemove(texture, out _);
				}
			}
		} finally {
			Volatile.Write(ref running, 0);
		}
		// Checks again after clearing the flag, because an item enqueued while the flag was still
		// 1 would otherwise wait for the next Get call.
		if (!queue.IsEmpty && Interlocked.Exchange(ref running, 1) == 0) _ = Task.Run(Worker);
	}

	private async Task<IconSignature> Load(int texture) {
		if (!iconDB.TryGetIconName(texture, out var iconName) || string.IsNullOrEmpty(iconName)) {
			if (logger.IsEnabled(LogLevel.Warning))
				logger.LogWarning("Баффы: нет имени иконки {Texture} в iconnames.json - эталона не будет", texture);
			return null;
		}
		var path = Path.Join(dir, iconName + ".jpg");
		try {
			byte[] bytes;
			if (File.Exists(path)) {
				bytes = await File.ReadAllBytesAsync(path);
			} else {
				if (IconUrl(texture) is not {} url) return null;
				bytes = await http.GetByteArrayAsync(url);
				Directory.CreateDirectory(dir);
				await File.WriteAllBytesAsync(path, bytes);
				if (logger.IsEnabled(LogLevel.Information))
					logger.LogInformation("Баффы: эталон иконки {Icon} ({Texture}) скачан", iconName, texture);
			}
			using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Bgra32>(bytes);
			// The shorter side sets the square size, so a non-square image is sampled from its
			// top-left square.
			int size = Math.Min(img.Width, img.Height);
			var buf = new byte[img.Width * img.Height * 4];
			img.CopyPixelDataTo(MemoryMarshal.Cast<byte, SixLabors.ImageSharp.PixelFormats.Bgra32>(buf.AsSpan()));
			// The stride is the width times four bytes per Bgra32 pixel.
			return IconSignature.From(buf, img.Width * 4, 0, 0, size);
		} catch (Exception e) {
			if (logger.IsEnabled(LogLevel.Warning))
				logger.LogWarning("Баффы: иконка {Icon} ({Texture}) не загрузилась: {Message}", iconName, texture, e.Message);
			return null;
		}
	}
}

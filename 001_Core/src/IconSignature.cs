using System.Runtime.CompilerServices;

namespace Core;

/// <summary>
/// Сигнатура иконки: средние цвета RGB по сетке 8×8 (192 float) внутри квадрата, обрезанного
/// по краям на долю <see cref="CROP"/>.</summary>
/// <remarks>Совпадение — корреляция Пирсона двух сигнатур и средняя абсолютная разница.</remarks>
public sealed class IconSignature {
	public const int GRID = 8;
	public const float CROP = 0.12f;
	public const float ALT_CROP = 0.05f;
	public const int CHANNELS = 3;
	public const int LENGTH = GRID * GRID * CHANNELS;
	public const int MIN_SIZE = 12;
	private const int BGRA = 4;

	private readonly float[] v = new float[LENGTH];

	private IconSignature() { }

	/// <summary>Сигнатура квадратного фрагмента изображения. <paramref name="stride"/> — в байтах,
	/// порядок каналов BGRA.</summary>
	public static IconSignature From(ReadOnlySpan<byte> bgra, int stride, int x, int y, int size, float cropShare = CROP) {
		var s = new IconSignature();
		// With size 56 and crop 0.12, crop = round(6.72) = 7 and inner = 42, so the cells are 5 or
		// 6 pixels wide.
		int crop = (int)MathF.Round(size * cropShare), inner = size - 2 * crop;
		int ox = x + crop, oy = y + crop;
		int i = 0;
		for (int cy = 0; cy < GRID; cy++) {
			int y0 = oy + cy * inner / GRID;
			// Each cell is at least one pixel, so cnt is never zero, even when inner is smaller
			// than GRID.
			int y1 = Math.Max(y0 + 1, oy + (cy + 1) * inner / GRID);
			for (int cx = 0; cx < GRID; cx++) {
				int x0 = ox + cx * inner / GRID;
				int x1 = Math.Max(x0 + 1, ox + (cx + 1) * inner / GRID);
				long b = 0, g = 0, r = 0;
				int cnt = 0;
				for (int yy = y0; yy < y1; yy++) {
					int row = yy * stride;
					for (int xx = x0; xx < x1; xx++) {
						int p = row + xx * BGRA;
						b += bgra[p];
						g += bgra[p + 1];
						r += bgra[p + 2];
						cnt++;
					}
				}
				// Values are stored as R, G, B, although the source is BGRA.
				s.v[i++] = r / (float)cnt;
				s.v[i++] = g / (float)cnt;
				s.v[i++] = b / (float)cnt;
			}
		}
		return s;
	}

	/// <summary>Корреляция сигнатур и средняя абсолютная разница.</summary>
	public (float Corr, float L1) Compare(IconSignature other) {
		var a = (ReadOnlySpan<float>)v;
		var b = (ReadOnlySpan<float>)other.v;
		float meanA = 0, meanB = 0, l1 = 0;
		for (int i = 0; i < LENGTH; i++) {
			meanA += a[i];
			meanB += b[i];
			l1 += MathF.Abs(a[i] - b[i]);
		}
		meanA /= LENGTH;
		meanB /= LENGTH;
		l1 /= LENGTH;
		float num = 0, la = 0, lb = 0;
		for (int i = 0; i < LENGTH; i++) {
			float da = a[i] - meanA, db = b[i] - meanB;
			num += da * db;
			la += da * da;
			lb += db * db;
		}
		float den = MathF.Sqrt(la * lb);
		// A flat signature has zero variance, so it gets correlation 0 instead of a division by
		// zero.
		return (den > 0 ? num / den : 0, l1);
	}
}

namespace Core;

/// <summary>The calibration of the addon's data frame, as it is told to the user.</summary>
public static class FrameConfigurator
{
    public static string DescribeLut(ColorLut lut)
        => !lut.IsExact
            ? $"Калибровка нашла слившиеся оттенки ({lut.Merged}): часть значений аддона не различить."
            : lut.Shifted == 0
                ? "Экран передаёт цвета аддона без искажений."
                : $"Экран сдвигает оттенки ({lut.Shifted}), калибровка их поправляет.";
}

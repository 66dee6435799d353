namespace Obsaria.Signage.Cloud.Protocol;

/// <summary>
/// Pure geometry of the enrolment URL QR code (docs/player-enrollment.md "QR centering and
/// scale"): whole-module pixels with the specified 4-module light margin in each direction,
/// and the largest such symbol inside the window. Whole-module pixels keep the rendered code
/// free of fractional smear. Independent of any UI toolkit. A plan below
/// <see cref="MinModulePixels"/> per module is reported as not renderable.
/// </summary>
public static class QrLayout
{
    /// <summary>The minimum whole-module size the design contract states.</summary>
    public const int MinModulePixels = 4;

    /// <summary>Whole-module pixel size and rendered side for a module count, or (0, 0) when
    /// nothing is renderable.</summary>
    public static (int ModulePixels, int SidePixels) Plan(int moduleCount, int maxSidePixels)
    {
        // (0, 0) is the single "not renderable" result; callers test for it rather than for an
        // exception.
        if (moduleCount <= 0 || maxSidePixels <= 0)
        {
            return (0, 0);
        }
        // The quiet zone adds eight modules in each direction; for example, a version-1 symbol of
        // 21 modules needs 29 module widths.
        int totalModules = moduleCount + 2 * QrMatrix.QuietZoneModules;
        // Integer division keeps modules whole: a 300-pixel window with 29 module widths gives 10
        // pixels per module and a 290-pixel side.
        int modulePixels = maxSidePixels / totalModules;
        return modulePixels >= MinModulePixels
            ? (modulePixels, modulePixels * totalModules)
            : (0, 0);
    }

    /// <summary>Rasterize modules into a square module-map of (count + 2*4) * modulePixels,
    /// modules as pixel blocks inside the margin, the margin clear.</summary>
    public static bool[,] Rasterize(bool[,] modules, int modulePixels)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // The module map is taken as square; only its first dimension is read.
        ArgumentOutOfRangeException.ThrowIfLessThan(modulePixels, 1);
        int count = modules.GetLength(0);
        int side = (count + 2 * QrMatrix.QuietZoneModules) * modulePixels;
        // The new grid starts all light, so the margin needs no drawing and only dark modules are
        // written.
        bool[,] grid = new bool[side, side];
        for (int gy = 0; gy < count; gy++)
        {
            for (int gx = 0; gx < count; gx++)
            {
                if (!modules[gy, gx])
                {
                    continue;
                }
                int left = (gx + QrMatrix.QuietZoneModules) * modulePixels;
                int top = (gy + QrMatrix.QuietZoneModules) * modulePixels;
                for (int dy = 0; dy < modulePixels; dy++)
                {
                    for (int dx = 0; dx < modulePixels; dx++)
                    {
                        grid[top + dy, left + dx] = true;
                    }
                }
            }
        }
        return grid;
    }
}

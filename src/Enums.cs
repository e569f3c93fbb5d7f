/*
 * Two enums: the drawing tools, and None plus eight compass points for selection edges and
 * corners.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SnapTool
{
    // ---- 绘图工具 / 选区边缘 ----
    enum Tool { None, Rect, Ellipse, Arrow, Pen, Text, Mosaic }
    enum Edge { None, NW, N, NE, E, SE, S, SW, W }
}

/*
 * Settings classes for the operations of a preprocessing chain. Each ItemType holds one operation
 * and its settings object. The editor creates settings objects with Activator.CreateInstance and
 * shows their public properties in a PropertyGrid, so each class needs a public parameterless
 * constructor and settable properties. All are Serializable so they are saved with the job through
 * BinaryFormatter. The defaults below are what a newly added operation starts with.
 */
using System;

namespace ZenviNo
{
    public enum RegionType { None, Reactangle, Ellipse, Circle }

    public enum mirrortype { Horimirror, vermirror, hvmirror }

    /// <summary>
    /// One operation of the chain: its type, its unique name, its switch and its settings.
    /// </summary>
    [Serializable]
    public class ItemType
    {
        /// <summary>
        /// Toggled from the editor's 启用 check box column.
        /// </summary>
        public bool enable = true;
        /// <summary>
        /// A key of UI_ImagePropre.D_itemType, which is the type chosen when the item was added.
        /// </summary>
        public string type;
        /// <summary>
        /// The type plus the first free number, such as 均值滤波1. The editor finds a grid row's item
        /// by this name, so it must be unique within the chain.
        /// </summary>
        public string itemName;
        /// <summary>
        /// An instance of the settings class registered for type, or null for 填充, whose entry has
        /// no class.
        /// </summary>
        public object item;
    }

    /// <summary>
    /// 掩模宽高
    /// </summary>
    [Serializable]
    public class MaskSize
    {
        /// <summary>
        /// The 3 x 3 defaults are set first. Derived constructors run after these initializers and
        /// can replace them.
        /// </summary>
        public int Width { get; set; } = 3;
        public int Heght { get; set; } = 3;
    }

    [Serializable]
    public class Binary
    {
        public double lowThreshold { get; set; } = 128;
        public double highThreshold { get; set; } = 255;
    }

    [Serializable]
    public class Varthreshold
    {
        public int maskWidth { get; set; } = 15;
        public int maskHeight { get; set; } = 15;
        public double absThreshold { get; set; } = 2;
        /// <summary>
        /// dark, light, equal or not_equal
        /// </summary>
        public string lightDark { get; set; } = "dark";
    }

    [Serializable]
    public class MeanImage : MaskSize
    {
    }

    [Serializable]
    public class Medianrect : MaskSize
    {
    }

    [Serializable]
    public class GaussImage
    {
        /// <summary>
        /// 3, 5, 7, 9 or 11
        /// </summary>
        public int Gausize { get; set; } = 5;
    }

    [Serializable]
    public class Graydilation : MaskSize
    {
    }

    [Serializable]
    public class GrayErosion : MaskSize
    {
    }

    [Serializable]
    public class GrayOpenIm : MaskSize
    {
    }

    [Serializable]
    public class GrayCloseIm : MaskSize
    {
    }

    [Serializable]
    public class ScaleImage
    {
        public double Mult { get; set; } = 1;
        public double Add { get; set; } = 0;
    }

    [Serializable]
    public class Emphasize : MaskSize
    {
        public double factor { get; set; } = 1;

        public Emphasize()
        {
            // This overrides the inherited 3 x 3, so a new 锐化 item starts with a 7 x 7 mask.
            Width = Heght = 7;
        }
    }

    [Serializable]
    public class Illnuma : MaskSize
    {
        public double factor { get; set; } = 0.7;

        public Illnuma()
        {
            // This overrides the inherited 3 x 3, so a new 对比度 item starts with a 101 x 101 mask.
            Width = Heght = 101;
        }
    }

    [Serializable]
    public class ColorTran
    {
        /// <summary>
        /// 通用转换比例, RGB, HSV, hsi or yuv
        /// </summary>
        public string Colortranl { get; set; } = "通用转换比例";
        /// <summary>
        /// The channel: R/G/B, H/S/V, h/s/i or y/u/v
        /// </summary>
        public string Colortrannum { get; set; } = "R";
    }

    [Serializable]
    public class internerimage
    {
    }

    [Serializable]
    public class Mirrorimage
    {
        /// <summary>
        /// The property has the same name as its enum type, which C# resolves by context.
        /// </summary>
        public mirrortype mirrortype { get; set; } = mirrortype.Horimirror;
    }

    [Serializable]
    public class Rotate
    {
        public double Phi { get; set; } = 90;
        /// <summary>
        /// constant, nearest_neighbor or bilinear
        /// </summary>
        public string Interpolation { get; set; } = "constant";
    }

    [Serializable]
    public class Sobelt
    {
        /// <summary>
        /// sum_abs or sum_sqrt
        /// </summary>
        public string FilterType { get; set; } = "sum_abs";
        public int Size { get; set; } = 3;
    }

    [Serializable]
    public class Laplace
    {
        /// <summary>
        /// signed_clipped, absolute or signed
        /// </summary>
        public string FilterType { get; set; } = "signed_clipped";
        public int Size { get; set; } = 3;
        /// <summary>
        /// n_4 or n_8
        /// </summary>
        public string Mask { get; set; } = "n_4";
    }

    [Serializable]
    public class Changeforma : MaskSize
    {
        public Changeforma()
        {
            // Here the inherited width and height are used as a target size of 640 x 480 rather
            // than a mask.
            Width = 640;
            Heght = 480;
        }
    }

    /// <summary>
    /// 深度范围
    /// </summary>
    [Serializable]
    public class DepthRange
    {
        /// <summary>
        /// A new 深度转灰度 or 深度转彩色 item starts with the range 0..1000.
        /// </summary>
        public int lowdate { get; set; } = 0;
        public int hightdate { get; set; } = 1000;
    }

    [Serializable]
    public class Deeptogray : DepthRange
    {
    }

    [Serializable]
    public class DeeptoRGB : DepthRange
    {
    }

    [Serializable]
    public class ScaleWH
    {
        /// <summary>
        /// A new item scales both sides to half.
        /// </summary>
        public double scaleWidth { get; set; } = 0.5;
        public double scaleHeight { get; set; } = 0.5;
    }
}

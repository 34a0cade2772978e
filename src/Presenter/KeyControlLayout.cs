using System.Collections.Generic;

namespace Presenter
{
    /// <summary>
    /// How a control on the Key tab is placed: at fixed margins, or anchored with nested details.
    /// </summary>
    internal enum LayoutMode
    {
        Absolute,
        Anchor,
    }

    /// <summary>
    /// The place of one key control (a labelK… or comboxK… element of tabKeyGrid), as its margin
    /// from the grid's top-left corner.
    /// </summary>
    internal class KeyControlLayout
    {
        internal LayoutMode Mode = LayoutMode.Absolute;
        internal double X;
        internal double Y;
        internal bool Enable = true;
        internal Dictionary<string, KeyControlLayout> Details;

        /// <summary>
        /// The controls an Anchor entry places; null for an Absolute entry.
        /// </summary>
        internal Dictionary<string, KeyControlLayout> GetDetails()
        {
            return Details;
        }
    }

    /// <summary>
    /// A model's key picture, its picture for the title bar, and the places of its key controls.
    /// </summary>
    internal class ModelKeyControlLayout
    {
        internal string ImageName;
        internal string ImageDemo;
        internal Dictionary<string, KeyControlLayout> Layout = new Dictionary<string, KeyControlLayout>();

        private static readonly string[] Events = { "Click", "DClick", "Press" };

        /// <summary>
        /// One row a key, one column an event: each "K&lt;n&gt;&lt;event&gt;" the model reports gets
        /// its label with its combo box below it.
        /// </summary>
        internal ModelKeyControlLayout(string model, params string[] keys)
        {
            ImageName = "Key" + model + ".png";
            ImageDemo = model + ".png";
            foreach (var key in keys)
            {
                int row = int.Parse(key.Substring(1, 1)) - 1;
                int column = System.Array.IndexOf(Events, key.Substring(2));
                Layout["label" + key] = new KeyControlLayout { X = column * 180, Y = row * 72 };
                Layout["combox" + key] = new KeyControlLayout { X = column * 180, Y = row * 72 + 26 };
            }
        }
    }

    public partial class MainWindow
    {
        /// <summary>
        /// Key layouts by model, for the models the simulated device knows.
        /// </summary>
        private readonly Dictionary<string, ModelKeyControlLayout> ModelLayout = new Dictionary<string, ModelKeyControlLayout>
        {
            { "H118", new ModelKeyControlLayout("H118", "K1Click", "K1Press", "K2Click", "K2DClick", "K2Press", "K3Click", "K3DClick", "K3Press", "K4Click", "K4DClick", "K4Press", "K5Click", "K5DClick", "K5Press") },
            { "SZ83", new ModelKeyControlLayout("SZ83", "K1DClick", "K1Press", "K2Click", "K2DClick", "K2Press", "K3Click", "K3Press", "K4Click", "K4Press", "K5Click") },
            { "H218", new ModelKeyControlLayout("H218", "K1Click", "K1Press", "K2Click", "K2Press", "K3Click", "K3Press", "K4Click", "K4DClick", "K4Press", "K5Click", "K5Press", "K6Click", "K6Press") },
            { "H95", new ModelKeyControlLayout("H95", "K1Click", "K1Press", "K2Click", "K2Press", "K3Click", "K3DClick", "K3Press", "K4Click", "K4DClick", "K4Press", "K5Click", "K5DClick", "K5Press") },
        };
    }
}

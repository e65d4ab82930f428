using System;
using System.Drawing;
using System.Windows.Forms;

namespace Weldatix.Plugins.Autocad.O3dPlugin
{
    /// <summary>
    /// Asks for the options that drive the tessellation of 3D solids. Enter is OK, Escape is
    /// Cancel.
    /// </summary>
    public class MeshTassellationOptionsForm : Form
    {
        NumericUpDown distanceTolerance;
        NumericUpDown angleTolerance;
        NumericUpDown maxAspectRatio;
        NumericUpDown maxNodeSpacing;

        public MeshTassellationOptionsForm()
        {
            Text = "Mesh Tassellation Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 170);

            // Rows are 30 pixels apart, so the fourth field starts at y 100 and stays clear of the
            // buttons at y 135 in the 170-pixel-high client area.
            distanceTolerance = AddField("Distance tolerance", 0);
            angleTolerance = AddField("Angle tolerance", 1);
            maxAspectRatio = AddField("Max aspect ratio", 2);
            maxNodeSpacing = AddField("Max node spacing", 3);

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(130, 135) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, 135) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        NumericUpDown AddField(string label, int row)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, 14 + row * 30), AutoSize = true });
            // Minimum keeps its default of 0, so each field takes 0 to 1000000. A setter below
            // that is given a value outside this range throws, and so does NaN, which has no
            // decimal form.
            NumericUpDown field = new NumericUpDown { Location = new Point(170, 10 + row * 30), Width = 120,
                DecimalPlaces = 4, Increment = 0.01m, Maximum = 1000000 };
            Controls.Add(field);
            return field;
        }

        public float DistanceTolerance
        {
            // The decimal value is cast to float, so only about seven significant digits survive.
            get { return (float)distanceTolerance.Value; }
            set { distanceTolerance.Value = (decimal)value; }
        }

        public float AngleTolerance
        {
            get { return (float)angleTolerance.Value; }
            set { angleTolerance.Value = (decimal)value; }
        }

        public float MaxAspectRatio
        {
            get { return (float)maxAspectRatio.Value; }
            set { maxAspectRatio.Value = (decimal)value; }
        }

        public float MaxNodeSpacing
        {
            get { return (float)maxNodeSpacing.Value; }
            set { maxNodeSpacing.Value = (decimal)value; }
        }
    }
}

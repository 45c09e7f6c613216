/*
 * A bare main window; its title is its only setting.
 */
using System.Windows.Forms;

namespace PMDMikuDirect3d
{
    // メインウィンドウ
    public class Form1 : Form
    {
        public Form1()
        {
            Text = "SimpleLiteD3d";
        }
    }
}

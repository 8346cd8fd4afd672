using System.Windows.Forms;

class MainForm : Form
{
}

/*
 * When the form loads, each of three grids is bound to the first table read from its XML list in
 * the current folder, then the status strip gets server uptime and winner text from Client.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace WWL3
{
    public partial class WWL : Form
    {
        public WWL()
        {
            InitializeComponent();
        }

        private void WWL_Load(object sender, EventArgs e)
        {
            Fill(gridOnline, "Online.xml");
            Fill(gridAlli, "HonorAlli.xml");
            Fill(gridHorde, "HonorHorde.xml");
            Client client = new Client();
            statusUpTime.Text = client.UpTime().TrimEnd('\0');
            statusWin.Text = client.Win().TrimEnd('\0');
        }

        private static void Fill(DataGridView grid, String file)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(file);
            // XML that yields no table leaves that grid unbound and empty.
            if (ds.Tables.Count > 0)
                grid.DataSource = ds.Tables[0];
        }
    }
}

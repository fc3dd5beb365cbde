using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Windows;

namespace WPFExcelReport
{
    /// <summary>
    /// Starts the program: the delivery-note window with its command factory and its report
    /// service client. Every query goes through the client; the connection only makes commands.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();

            DeliveryNote window = new DeliveryNote(new Dictionary<string, object>());
            window.OracleDB = new OracleConnection();
            window.proxy = new IntexReptServBLClient();

            app.Run(window);
        }
    }
}

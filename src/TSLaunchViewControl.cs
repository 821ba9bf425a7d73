/*
 * Console overview controller; once base initialisation finishes, its content becomes an
 * UpgradeWindow bound to this controller.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.ConfigurationManagement.AdminConsole.Views.Common;

namespace UpgradeMonitor
{
   public class TSLaunchViewControl : OverviewControllerBase
    {
        public TSLaunchViewControl()
        {
           
        }

        public override void EndInit()
        {

            base.EndInit();
            base.Content = new UpgradeWindow(this);
           

        }
       
    }
}

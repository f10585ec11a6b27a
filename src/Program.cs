using System;

namespace DSVMWareInventory
{
    class Program
    {
        /// <summary>
        /// inventories every active server of the settings
        /// </summary>
        /// <param name="args">-d folder or -w url</param>
        static void Main(string[] args)
        {
            dsVMWareInventoryManager manager = new dsVMWareInventoryManager(new dsParameters(args), dsSettings.Load());
            manager.OnStatusMessage += delegate(object sender, StatusMessge sm) { Console.WriteLine(sm.Message); };
            manager.OnErrorMessage += delegate(object sender, ErrorMessage em) { Console.Error.WriteLine(em.Message); };
            manager.InventoryAllServers();
        }
    }
}

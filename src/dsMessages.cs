using System;

namespace DSVMWareInventory
{
    /// <summary>
    /// the arguments of a status message
    /// </summary>
    class StatusMessge : EventArgs
    {
        public StatusMessge(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// the arguments of an error message
    /// </summary>
    class ErrorMessage : EventArgs
    {
        public ErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}

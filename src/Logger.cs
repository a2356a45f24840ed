using log4net;

namespace Bralalin
{
    /// <summary>
    /// Logs a message under the name of the module that writes it.
    /// </summary>
    public static class Logger
    {
        public static void Info(string message, string module)
        {
            LogManager.GetLogger(module).Info(message);
        }

        public static void Error(string message, string module)
        {
            LogManager.GetLogger(module).Error(message);
        }
    }
}

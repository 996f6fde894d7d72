using System;
using System.Diagnostics;

namespace CmnGeneral
{
  public static class DebugHelp
  {
    /// <summary>
    /// Writes the formatted text to the trace listeners.
    /// </summary>
    public static void TRACE(string format, params object[] args)
    {
      Trace.Write(String.Format(format, args));
    }
  }
}

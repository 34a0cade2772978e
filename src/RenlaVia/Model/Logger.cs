/*
 * A trace listener that stamps each line with the time, echoes it to the console and appends it to
 * a per-day UTF-8 file in a logs folder under local application data, in a folder named after the
 * assembly. Before each write it checks the date; on a change it creates the new file with a
 * header line if needed and retargets the base listener at that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Text;

namespace RenlaVia.Model {
  [HostProtection(SecurityAction.LinkDemand, Synchronization = true)]
  internal class Logger : TextWriterTraceListener
  {
      private String LogPattern;
      /// <summary>
      /// Static, so all Logger instances share it; MinValue forces a file switch on the first
      /// write.
      /// </summary>
      private static DateTime LogDate;

      internal Logger()
      {
          LogPattern = ".\\{0:yyyyMMdd}.log";
          LogDate = DateTime.MinValue;
      }

      private void SetDailyLogFile()
      {
          DateTime now = DateTime.Now;

          // Only the calendar date is compared, so the switch happens at the first write after
          // midnight and not at midnight itself.
          if (LogDate.Day != now.Day || LogDate.Month != now.Month || LogDate.Year != now.Year)
          {
              String filename = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + Assembly.GetExecutingAssembly().GetName().Name + "\\logs\\" + String.Format(LogPattern, DateTime.Now);

              String directory = Path.GetDirectoryName(filename);
              if (directory != null && !Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
              }

              if (!File.Exists(filename)) {
                StreamWriter writer = new StreamWriter(filename, false, Encoding.GetEncoding("UTF-8"));
                String str = "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] Trace.WriteLine file created";
                writer.WriteLine(str);
                writer.Close();
              }

              // The base writer is closed first, so the next write lazily reopens the file named
              // by the private _fileName field set below.
              base.Close();

              Type baseType = typeof(TextWriterTraceListener);
              // Relies on the runtime's private field name (_fileName on .NET); if it is absent,
              // GetField returns null and SetValue throws.
              FieldInfo fileNameFieldInfo = baseType.GetField("_fileName", BindingFlags.Instance | BindingFlags.NonPublic);
              fileNameFieldInfo.SetValue(this, filename);
              Writer = null;
              LogDate = DateTime.Now;
          }
      }

      private String LogWrite(String message)
      {
          if (message == null)
          {
              // A null message gives an empty string, which WriteLine treats as nothing to write,
              // so no file switch happens either.
              return "";
          }

          String str = "[" + DateTime.Now.ToString("M/d H:mm:ss") + "] " + message;
          Console.WriteLine("[" + DateTime.Now.ToString("H:mm:ss") + "] " + message);

          SetDailyLogFile();

          return str;
      }

      public override void WriteLine(String message)
      {
          String str = LogWrite(message);
          if (!String.IsNullOrEmpty(str))
          {
              base.WriteLine(str);
          }
      }
  }
}

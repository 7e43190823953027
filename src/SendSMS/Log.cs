/*
 * Writes and reads plain-text journals kept one file per day, named after the date as
 * yyyy-MM-dd.txt in the current working directory. The constructor fixes the file name from
 * today's date and makes sure the file exists. AddEvent then appends time-stamped lines to that
 * file, and ReadLog returns the whole text of the journal for any given date.
 */
using System;
using System.IO;
using System.IO.Ports;
using Microsoft.VisualBasic;
using System.Text;

namespace SelraRel
{
    /*
    * Работа с текстовыми журналами
    */

    class Log
    {
        /// <summary>
        /// Set once in the constructor, so a Log created before midnight keeps writing to the
        /// earlier day's file.
        /// </summary>
        private string fName;
        /*
         * Конструктор лог-файла
         */
        public Log()
        {
            try
            {
                // Имя файла пишем как yyyy-mm-dd.txt
                fName = String.Format("{0:yyyy-MM-dd}", System.DateTime.Today) + ".txt";
                // Создаем пустой лог-файл, если он еще не создан
                FileStream logFile = new FileStream(fName, FileMode.OpenOrCreate);
                // Closing at once means no handle is held; each later write reopens the file on
                // its own.
                logFile.Close();
            }
            catch (Exception)
            {
                throw new SystemException("Невозможно создать файл");
            }
        }

        /*
         * Запись события в журнал.
         */
        public void AddEvent(string message)
        {
            try
            {
                using (FileStream logFile = new FileStream(fName, FileMode.Append))
                {
                    using (StreamWriter writer = new StreamWriter(logFile, Encoding.UTF8))
                    {
                        // Each entry is one UTF-8 line that starts with the local time, for
                        // example [14:03:07], followed by the message.
                        writer.WriteLine(String.Format("[{0:HH:mm:ss}] ", System.DateTime.Now) + message);
                    }
                    logFile.Close();
                }
            }
            catch (Exception)
            {
                throw new SystemException("Невозможно записать в файл");
            }
        }

        /*
         * Чтение журнала
         */
        public string ReadLog(DateTime _date)
        {
            string result = "";
            try
            {
                using (FileStream logFile = new FileStream(String.Format("{0:yyyy-MM-dd}", _date) + ".txt", FileMode.Open))
                {
                    using (StreamReader reader = new StreamReader(logFile, Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                        reader.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file for that date, returns the exception text in
                // place of the journal, so the caller gets a string either way.
                result = e.Message.ToString();
            }
            return result;
        }
    }
}

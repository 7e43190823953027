/*
 * Integration tests that run sendsms.dll through dotnet the way a user would, each in its own
 * temporary directory. Tests that need a modem first start a Python stub on COM7, then run the
 * program, then call ModemGot to see what the stub received. That order is required because the
 * stub's output is read only after it is killed. Dispose stops any stub still running and deletes
 * the directory, together with the log and input files created there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SelraRel.Tests
{
    /*
    * Каждая задача программы: sendsms.dll запускается как у пользователя,
    * в своем временном каталоге, с заглушкой модема stubs/modem.py на COM7
    */

    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own empty directory;
        /// FewArgumentsShowHelp relies on it holding nothing beforehand.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sendsms").FullName;
        private Process modem;

        public void Dispose()
        {
            // Stays null in tests that never call StartModem, such as the failed-open case.
            if (modem != null && !modem.HasExited) modem.Kill();
            Directory.Delete(dir, true);
        }

        /*
         * Запуск программы, возвращает то, что она напечатала
         */
        private string Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sendsms.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using Process program = Process.Start(info);
            // Reading to the end before WaitForExit keeps the child from blocking on a full output
            // pipe.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }

        /*
         * Заглушка модема на COM7: ждем строку готовности
         */
        private void StartModem()
        {
            // Walks up from the build output directory until one contains stubs/modem.py.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "modem.py"))) root = Path.GetDirectoryName(root);
            var info = new ProcessStartInfo("python3") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(root, "stubs", "modem.py"));
            info.ArgumentList.Add("COM7");
            modem = Process.Start(info);
            // Blocks until the stub's first line arrives, so COM7 is open before the program tries
            // to use it.
            Assert.StartsWith("Модем готов", modem.StandardOutput.ReadLine());
        }

        /*
         * Что дошло до модема, строка за строкой
         */
        private string[] ModemGot()
        {
            // Killing the stub closes its stdout, so ReadToEnd can return; empty lines from the
            // split are dropped.
            modem.Kill();
            return modem.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void FewArgumentsShowHelp()
        {
            // With only two arguments the program must print help and write no log file.
            Assert.Contains("Использование:", Run("7", "+79991112233"));
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void ShortSmsGoesInTextModeAndIsLogged()
        {
            StartModem();
            string output = Run("7", "+79991112233", "Meet", "at", "five");
            Assert.Equal(new[] { "ATZ", "AT+CMGF=1", "AT+CMGS=+79991112233", "Meet at five" }, ModemGot());
            Assert.Contains("<< +CMGS: 1", output);
            Assert.Contains("Закрываю порт COM7", output);
            /* В журнале тот же диалог, что и на экране, со временем в начале строки */
            var screen = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Trim());
            // The log is named after today's date, and each line's "[HH:mm:ss] " prefix (11
            // characters) is cut off. Skip(1) drops the first screen line, which has no log
            // counterpart.
            var log = File.ReadAllLines(Path.Combine(dir, String.Format("{0:yyyy-MM-dd}.txt", DateTime.Today))).Select(l => l.Substring("[HH:mm:ss] ".Length).Trim());
            Assert.Equal(screen, log);
        }

        /* Нечетное число цифр дополняется F, четное - нет */
        [Theory]
        [InlineData("79991112233")]
        [InlineData("380501234567")]
        public void LongSmsFromFileGoesInPduParts(string phone)
        {
            // 400 printable characters from '!' stepping by 7 modulo 94, e.g. i=1 gives '('. That
            // is too long for one SMS, so it is sent in three parts.
            string text = String.Concat(Enumerable.Range(0, 400).Select(i => (char)('!' + i * 7 % 94)));
            File.WriteAllText(Path.Combine(dir, "sms.txt"), text);
            StartModem();
            Run("7", "+" + phone, "/FILE=sms.txt");
            string[] got = ModemGot();
            Assert.Equal(new[] { "ATZ", "AT+CMGF=0" }, got.Take(2));
            Assert.Equal(8, got.Length);
            string joined = "", reference = null;
            for (int k = 1; k <= 3; k++)
            {
                string pdu = got[2 * k + 1];
                // The length in AT+CMGS excludes the SMSC length octet, hence hex length / 2 - 1.
                Assert.Equal("AT+CMGS=" + (pdu.Length / 2 - 1), got[2 * k]);
                byte[] octets = Convert.FromHexString(pdu);
                /* SMSC по умолчанию, SMS-SUBMIT с заголовком, число цифр международного номера */
                Assert.Equal("004100" + phone.Length.ToString("X2") + "91", pdu.Substring(0, 10));
                // Octets 5-10 hold the number as nibble-swapped pairs, low nibble first. Only the
                // first phone.Length digits are compared, so the F padding nibble is ignored.
                string digits = String.Concat(octets.Skip(5).Take(6).Select(b => $"{b & 15}{b >> 4}"));
                Assert.Equal(phone, digits.Substring(0, phone.Length));
                int udl = octets[13];
                // Octet 13 is the length in septets: 7 for header plus fill, then 153 text
                // characters per full part. The last part holds 400 - 306 = 94 characters, giving
                // 101.
                Assert.Equal(k < 3 ? 160 : 400 - 2 * 153 + 7, udl);
                /* Заголовок 05 00 03, одна ссылка на все части, часть k из 3 */
                Assert.Equal("050003", pdu.Substring(28, 6));
                reference ??= pdu.Substring(34, 2);
                Assert.Equal(reference + "030" + k, pdu.Substring(34, 6));
                /* 7-битный текст после заголовка и бита-заполнителя: семь септетов пропускаем */
                for (int i = 7; i < udl; i++)
                {
                    // Septet i starts at bit 7*i, least significant bit first. Septets 0-6 cover
                    // the 48 header bits plus one fill bit. For example, i=7 starts at octet 20,
                    // bit 1.
                    int bit = 7 * i, septet = 0;
                    for (int b = 0; b < 7; b++, bit++) septet |= (octets[14 + bit / 8] >> bit % 8 & 1) << b;
                    joined += (char)septet;
                }
            }
            Assert.Equal(text, joined);
        }

        /* Перевод строки в конце файла возвращается эхом: короткая строка вместо +CMGS */
        [Fact]
        public void ShortReplyAfterSmsIsReported()
        {
            File.WriteAllText(Path.Combine(dir, "sms.txt"), "Meet at five\r\n");
            StartModem();
            Assert.Contains("Модем выдал неожиданное: ", Run("7", "+79991112233", "/FILE=sms.txt"));
        }

        /// <summary>
        /// The rows cover a non-integer port, a number without "+", a missing file, and a port that
        /// cannot open because no stub is running.
        /// </summary>
        [Theory]
        [InlineData("5.5", "+79991112233", "Hi", "Аргумент \"N_порта\" имеет неверный формат")]
        [InlineData("7", "79991112233", "Hi", "Аргумент \"телефон\" имеет неверный формат")]
        [InlineData("7", "+79991112233", "/FILE=нет.txt", "Не удалось открыть файл нет.txt")]
        [InlineData("7", "+79991112233", "Hi", "Не открылся!")]
        public void MistakesAreReported(string port, string phone, string sms, string error)
        {
            Assert.Contains(error, Run(port, phone, sms));
        }
    }
}

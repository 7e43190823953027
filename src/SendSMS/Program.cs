/*
 * Sends one text SMS through a GSM modem on a serial port, driven entirely by AT commands and by
 * the command-line arguments. Main checks the port number, the phone number and the message
 * source, and turns the message into a byte array. It then opens the port at 57600 baud and resets
 * the modem with ATZ. Messages of up to 160 bytes go out in text mode; longer ones are split into
 * parts of 153 characters, and each part is packed by hand into a PDU with a concatenation header.
 * Every command and reply is echoed to the console and to the daily Log, and any error ends the
 * run at once.
 */
using System;
using System.IO;
using System.IO.Ports;
using Microsoft.VisualBasic;

namespace SelraRel
{
    class Program
    {
        /*
        * Печать справки
        */

        static void ShowHelp()
        {
            // Printed when fewer than three arguments are given; nothing is sent and no log file
            // is created.
            Console.WriteLine("Программа для отсылки текcтовых SMS-сообщений через GSM-модем.");
            Console.WriteLine("Поддерживается посылка как коротких, так и длинных SMS. Национальные кодировки");
            Console.WriteLine("не поддерживаются.");
            Console.WriteLine("");
            Console.WriteLine("Использование: sendsms.exe N_порта телефон {текст_sms | /FILE=имя_файла_с_sms}");
            Console.WriteLine("");
            Console.WriteLine("  - N_порта         - номер COM-порта, к которому подкючен GSM-модем");
            Console.WriteLine("  - телефон         - номер телефона, на который необходимо послать");
            Console.WriteLine("                      сообщение, формат международный (к примеру +78121234567)");
            Console.WriteLine("  - текст_sms       - текст сообщения");
            Console.WriteLine("  - имя_файла_с_sms - файл, в котором содержится текст сообщения");
            Console.WriteLine("");
            Console.WriteLine("Пример: sendsms.exe 5 +79211234567 /FILE=c:\\test.txt");
            Console.WriteLine("");
            Console.WriteLine("  - послать сообщение, содержащееся в файле c:\\test.txt на номер +79211234567");
            Console.WriteLine("    через GSM-модем, подключенный к порту COM5");
        }

        /*
        * Основная секция
        */

        static void Main(string[] args)
        {
            // Излагаем подробности о программе

            Console.WriteLine("SendSMS 2.0.1. (с)2009 Иван Петров, http://www.smstool.example");

            // Проверяем параметры

            if (args.Length < 3) ShowHelp(); else
            {
            

            // Создаём объект для записей в лог
            Log log = new Log();
            
            try
            {
                // Val parses the leading number of the text, and comparing it with its integer
                // cast rejects fractional values: 5.5 fails, while 5 passes and later becomes
                // COM5.
                if (Conversion.Val(args[0]) != (int)Conversion.Val(args[0]))
                {
                    Console.WriteLine("Ошибка! Аргумент \"N_порта\" имеет неверный формат (должно быть целое число)!");
                    return;
                }
            }
            catch
            {
                Console.WriteLine("Ошибка! Аргумент \"N_порта\" имеет неверный формат (должно быть целое число)!");
                return;
            }

            // Only the leading plus sign is checked; the digits after it are used as they stand,
            // both for the text-mode number and for the PDU address.
            if (args[1][0] != '+')
            {
                Console.WriteLine("Ошибка! Аргумент \"телефон\" имеет неверный формат (должно быть +NNNNNNNNNNN)");
                return;
            }

            // size counts the message bytes and chooses the mode below: only a message above 160
            // bytes takes the PDU path, so one of exactly 160 bytes still goes in text mode.
            long size = 0;
            byte[] sms = new byte[0];
            
            // Определяем сообщение
            if (args[2].ToUpper().StartsWith("/FILE="))
            {
                try
                {
                    // The part after the six characters of /FILE= is the path, and the file's raw
                    // bytes become the message with no decoding of any text encoding.
                    FileStream inFile = new FileStream(args[2].Substring(6, args[2].Length - 6), FileMode.Open);
                    size = inFile.Length;
                    Array.Resize(ref sms, (Int32)size);
                    inFile.Read(sms, 0, (int)size);

                    inFile.Close();
                    inFile.Dispose();
                } 
                catch
                {
                    Console.WriteLine("Ошибка! Не удалось открыть файл {0}", args[2].Substring(6, args[2].Length - 6));
                    return;
                }
            } else
            {
                String orig = "";
                // Every argument from the third on is joined with single spaces, so the unquoted
                // words Hello and world become Hello world.
                for (int i = 2; i < args.Length; i++)
                {
                    if (orig != "") orig += " ";
                    orig += args[i];
                }
                size = orig.Length;
                Array.Resize(ref sms, (Int32)size);
                for (int i = 0; i < orig.Length; i++)
                {
                    // Each character is cast to a byte, which keeps only its low eight bits, so
                    // only single-byte characters come through unchanged.
                    sms[i] =  (byte) orig[i];
                }
            }

                // Открываем COM-порт.
                SerialPort serialPort = new SerialPort();
                // args[0] is appended as typed, so the argument 5 opens COM5.
                serialPort.PortName = "COM" + args[0];
                serialPort.BaudRate = 57600;
                // Reads wait up to ten seconds for the modem; a timeout raises an exception and
                // ends the run through the catch blocks below.
                serialPort.ReadTimeout = 10000;
                serialPort.WriteTimeout = 3000;
                // Sets CR LF as the line ending, so each ReadLine returns one reply line and each
                // WriteLine ends its command with CR LF.
                serialPort.NewLine = "\r\n";

                Console.WriteLine("Открываю порт {0}", serialPort.PortName);
                log.AddEvent("Открываю порт " + serialPort.PortName);
                try
                {
                    serialPort.Open();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Не открылся! {0}", e.ToString());
                    log.AddEvent("Не открылся! " + e.ToString());
                    return;
                }
                Console.WriteLine("Открыт!");
                log.AddEvent("Открыт!");

                Console.WriteLine(">> ATZ");
                log.AddEvent(">> ATZ");
                try {
                    serialPort.WriteLine("ATZ");
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                    log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                    return;
                }

                string RES = "";
                Console.WriteLine("<< {0}", RES);
                log.AddEvent("<< " + RES);
                try
                {
                    // The first line after ATZ is only logged; the modem's status is taken from
                    // the second line, read just below.
                    RES = serialPort.ReadLine();
                } catch (Exception exc)
                {
                    Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                    log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                    return;
                }

                Console.WriteLine("<< {0}", RES);
                log.AddEvent("<< " + RES);
                try
                {
                    RES = serialPort.ReadLine();
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                    log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                    return;
                }

                Console.WriteLine("<< {0}", RES);
                log.AddEvent("<< " + RES);
                // Anything but OK, in any letter case, stops the run before any SMS command is
                // sent.
                if (RES.ToUpper() != "OK")
                {
                    Console.WriteLine("Модем выдал неожиданное: {0}", RES);
                    log.AddEvent("Модем выдал неожиданное: " + RES);
                    return;
                }

                // Инициализация завершена, приступаем собственно к пересылке SMS

                // Номер телефона без ведущего '+'
                string phone = args[1].Substring(1, args[1].Length - 1); ;
                // phone holds the digits without the plus sign; text mode adds the sign back,
                // while PDU mode swaps the digits in pairs.
                Console.WriteLine("Телефон назначения: {0}", phone);
                log.AddEvent("Телефон назначения: " + phone);

                String message = "";
                // The bytes are turned back into characters one for one, giving the string that is
                // logged and, for short messages, written to the modem.
                for (int i = 0; i < sms.Length; i++) message += (char)sms[i];

                Console.WriteLine("Сообщение: {0}", message);
                log.AddEvent("Сообщение: " + message);

                

                // Если отправляется длинная (160+) SMS, то придется перейти в PDU-режим и отправлять ее в виде кусков по 153 символа
                if (size > 160)
                {
                    // Builds the destination address in semi-octet form: an odd digit count is
                    // padded with F and each pair is swapped, so 79211234567 becomes 79211234567F
                    // and then 9712214365F7.
                    string phoneLong = "";
                    if (phone.Length % 2 != 0) phone = phone + "F";
                    for (int i = 0; i < phone.Length; i+=2)
                        phoneLong = phoneLong + phone[i + 1] + phone[i];

                    Console.WriteLine("Длинная SMS. Переходим в режим PDU...");
                    log.AddEvent("Длинная SMS. Переходим в режим PDU...");
                    string TXT = "";
                    Console.WriteLine(">> AT+CMGF=0");
                    log.AddEvent(">> AT+CMGF=0");
                    try
                    {
                        // AT+CMGF=0 switches the modem to PDU mode; as after ATZ, the second reply
                        // line must be OK.
                        serialPort.WriteLine("AT+CMGF=0");
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                        log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                        return;
                    }

                    try
                    {
                        RES = serialPort.ReadLine();
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    try
                    {
                        RES = serialPort.ReadLine();
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    if (RES.ToUpper() != "OK")
                    {
                        Console.WriteLine("Модем выдал неожиданное: {0}", RES);
                        log.AddEvent("Модем выдал неожиданное: " + RES);
                        return;
                    }					
                    // A reference from 0 to 254, written as two hex digits, shared by every part
                    // of this message so the receiving phone can join the parts.
                    String PNR = Conversion.Hex((byte)(new Random()).Next(255)).PadLeft(2, '0');

                    // Rounds up: 200 bytes give 200/153 = 1 with remainder 47, so there are two
                    // parts.
                    Int64 ParsCount = size / 153;
                    if (size % 153 != 0) ParsCount++;

                    for (int j = 0; j < ParsCount; j++)
                    {
                        Console.WriteLine("Шлем часть {0} из {1}", ((byte)(j+1)).ToString(), ((byte)ParsCount).ToString());
                        log.AddEvent("Шлем часть " + ((byte)(j + 1)).ToString() + " из " + ((byte)ParsCount).ToString());
                        TXT = "";
                        // 00 gives no service centre address, so the modem's stored one is used,
                        // and 41 marks an SMS-SUBMIT whose user data starts with a header. Then
                        // come message reference 00, the digit count of the number without its
                        // plus sign, type 91 for an international number, and the swapped digits.
                        TXT = TXT + "004100" + Conversion.Hex((byte)(args[1].Length - 1)).PadLeft(2, '0') + "91" + phoneLong;
                        // Protocol identifier 00 and data coding scheme 00, the default seven-bit
                        // alphabet.
                        TXT = TXT + "0000";
                        if (j < size / 153)
                        {
                            // The length counts septets including the header: the six header bytes
                            // plus one fill bit take seven septets, so a full part is 153 + 7 =
                            // 160, hex A0.
                            TXT = TXT + Conversion.Hex((byte)160).PadLeft(2, '0');
                        } else
                        {
                                // The last part carries what is left: for 200 bytes, part two has
                                // 200 - 153 = 47 characters, so its length is 47 + 7 = 54, hex 36.
                                TXT = TXT + Conversion.Hex((byte)(size - j * 153 + 7)).PadLeft(2, '0');
                        }
                        // Six-byte header: length 05, element 00 for concatenation with an 8-bit
                        // reference, and element length 03. These are followed by the shared
                        // reference, the total part count and this part's number, starting at 1.
                        TXT = TXT + "050003" + PNR;
                        TXT = TXT + Conversion.Hex((byte)ParsCount).PadLeft(2, '0');
                        TXT = TXT + Conversion.Hex((byte)(j+1)).PadLeft(2, '0');
                        int s1 = 0,s2 = 0;
                        byte ch7 = 0, ch7_next = 0;
                        // The first character is shifted left one bit, so the fill bit sits in bit
                        // 0 and the character's seven bits fill the rest of the byte after the
                        // header.
                        TXT = TXT + Conversion.Hex((sms[j*153] & (0x7F)) << 1).PadLeft(2, '0');
                        // For a full part i runs up to 152; for the last part it stops at that
                        // part's remaining character count.
                        for (int i = 1; (i < 153 && j < size / 153) || (i < (size - j * 153) && j == (size / 153)); i++)
                        {
                            ch7 = sms[j * 153 + i];
                            // At the last byte of the whole message nothing follows, so zero is
                            // used and no bits are borrowed past the array.
                            if (j*153+i != sms.Length-1) {
                                ch7_next = sms[j * 153 + i + 1];
                            } else ch7_next = 0;
                            // Packs seven-bit characters into octets: each byte holds the current
                            // character shifted right by s1, with the low bits of the next
                            // character shifted in above it. With s1 = s2 = 0 the byte is the
                            // character plus the next one's bit 0 in bit 7; at the next step the
                            // character is shifted right by one and the following one left by six,
                            // and so on.
                            TXT = TXT + Conversion.Hex(((ch7 & (0x7F)) >> s1) | (((ch7_next & (0x7F)) << 7 - s2)) & 0xFF).PadLeft(2, '0');
                            s1++;s2++;
                            if (s2 == 7) s2 = 0;
                            // After seven steps the next character has been fully placed in
                            // earlier bytes, so i is advanced once more to skip it; every eight
                            // characters thus take seven bytes.
                            if (s1 == 7)
                            {
                                s1 = 0;
                                i++;
                            }
                        }
                        // Идет передача сообщения
                        Console.WriteLine(">> AT+CMGS=" + ((TXT.Length / 2) - 1).ToString());
                        // The length given to AT+CMGS is the PDU's octet count without the leading
                        // 00 of the centre address, so it is half the hex string minus one.
                        log.AddEvent(">> AT+CMGS=" + ((TXT.Length / 2) - 1).ToString());
                        try
                        {
                            // The command ends with a bare carriage return rather than WriteLine;
                            // the code then reads one line and waits for a > prompt before writing
                            // the PDU.
                            serialPort.Write("AT+CMGS=" + ((TXT.Length / 2) - 1).ToString() + '\r');
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                            log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                            return;
                        }

                        try
                        {
                            RES = serialPort.ReadLine();
                        } catch (Exception exc)
                        {
                            Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                            log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                            return;
                        }

                        Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    try
                    {
                        // ReadTo consumes everything up to the prompt, and the single character
                        // after it is read next, so it is not left in the buffer for the reads
                        // that follow.
                        RES = serialPort.ReadTo(">");
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                        try
                        {
                            RES = ((char)(serialPort.ReadChar())).ToString();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                            log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                            return;
                        }
                        Console.WriteLine("<< {0}", RES);
                        log.AddEvent("<< " + RES);
                        Console.WriteLine(">> {0}", TXT);
                    log.AddEvent(">> " + TXT);
                    try
                    {
                        // Character 26, Ctrl-Z, ends the PDU input and makes the modem send the
                        // part.
                        serialPort.Write(TXT + (char)26);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                        log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                        return;
                    }

                    try
                    {
                        RES = serialPort.ReadLine(); //OK
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                        Console.WriteLine("<< {0}", RES);
                        log.AddEvent("<< " + RES);
                        try
                        {
                            RES = serialPort.ReadLine();
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                            log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                            return;
                        }

                        Console.WriteLine("<< {0}", RES);
                        log.AddEvent("<< " + RES);
                        // Each part must be acknowledged with a +CMGS line before the loop builds
                        // the next one; otherwise the run stops and the remaining parts are not
                        // sent.
                        if (!RES.ToUpper().StartsWith("+CMGS"))
                        {
                            Console.WriteLine("Модем выдал неожиданное: {0}", RES);
                            log.AddEvent("Модем выдал неожиданное: " + RES);
                            return;
                        }
                    }
                } else
                {
                    // Если отправляется обычная (менее 160 знаков) SMS, то отправляем ее в текстовом режиме
                    Console.WriteLine("Короткая SMS. Переходим в текстовый режим...");
                    log.AddEvent("Короткая SMS. Переходим в текстовый режим...");
                    Console.WriteLine(">> AT+CMGF=1");
                    log.AddEvent(">> AT+CMGF=1");
                    try
                    {
                        // AT+CMGF=1 switches to text mode, where the message is sent as plain
                        // characters in one go.
                        serialPort.WriteLine("AT+CMGF=1");
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                        log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                        return;
                    }
                    try
                    {
                        RES = serialPort.ReadLine();
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    try
                    {
                        RES = serialPort.ReadLine();
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    if (RES.ToUpper() != "OK")
                    {
                        Console.WriteLine("Модем выдал неожиданное: {0}", RES);
                        log.AddEvent("Модем выдал неожиданное: " + RES);
                        return;
                    }

                    Console.WriteLine(">> AT+CMGS=+" + phone + '\r');
                    log.AddEvent(">> AT+CMGS=+" + phone);
                    try
                    {
                        // In text mode the number is given with its plus sign restored; the reply
                        // handling below mirrors the PDU path.
                        serialPort.WriteLine("AT+CMGS=+" + phone);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                        log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                        return;
                    }

                    try
                    {
                        RES = serialPort.ReadLine();
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    try
                    {
                        RES = serialPort.ReadTo(">");
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    try
                    {
                        RES = ((char)(serialPort.ReadChar())).ToString(); // ENTER
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);

                    Console.WriteLine(">> {0}", message);
                    log.AddEvent(">> " + message);
                    try
                    {
                        // The whole message string follows the prompt and is ended by Ctrl-Z, with
                        // no splitting, since at most 160 bytes reach this branch.
                        serialPort.Write(message + (Char)26);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка передачи данных модему! {0}", exc.ToString());
                        log.AddEvent("Ошибка передачи данных модему! " + exc.ToString());
                        return;
                    }

                    try
                    {
                        RES = serialPort.ReadLine(); //OK
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    try
                    {
                        RES = serialPort.ReadLine();
                    } catch (Exception exc)
                    {
                        Console.WriteLine("Ошибка приема данных модема! {0}", exc.ToString());
                        log.AddEvent("Ошибка приема данных модема! " + exc.ToString());
                        return;
                    }

                    Console.WriteLine("<< {0}", RES);
                    log.AddEvent("<< " + RES);
                    if (!RES.ToUpper().StartsWith("+CMGS"))
                    {
                        Console.WriteLine("Модем выдал неожиданное: {0}", RES);
                        log.AddEvent("Модем выдал неожиданное: " + RES);
                        return;
                    }
                }

            {
                // Reached only when every step succeeded; each earlier error path returns before
                // this block.
                Console.WriteLine("Закрываю порт {0}", serialPort.PortName);
                log.AddEvent("Закрываю порт " + serialPort.PortName);
                try {
                    serialPort.Close();
                }
                catch (Exception exc)
                {
                    // A failure to close is reported and logged, but it is not thrown again.
                    Console.WriteLine("Не закрылся! {0}", exc.ToString());
                    log.AddEvent("Не закрылся! " + exc.ToString());
                }
            }

            }
        }
    }
}

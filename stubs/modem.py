#!/usr/bin/env python3
# Заглушка GSM-модема для sendsms: модема здесь нет, это устройство.
# Открывает псевдотерминал, ставит ссылку на него под именем COM<N> в рабочем каталоге
# и отвечает на AT-команды как модем с включенным эхо. Готовых диалогов нет: отвечает на то, что получил.
# Запуск: python3 stubs/modem.py COM5   (останов - SIGTERM или Ctrl-C)
import os, pty, signal, sys, tty

name = sys.argv[1]
master, slave = pty.openpty()
tty.setraw(slave)  # свой конец держим открытым: закрытие порта программой не рвет связь
if os.path.lexists(name):
    os.remove(name)
os.symlink(os.ttyname(slave), name)
signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
print("Модем готов на %s" % name, flush=True)

def answer(data):
    os.write(master, data.encode("latin-1"))

line, message, sent = "", None, 0
try:
    while True:
        for ch in os.read(master, 1024).decode("latin-1"):
            if message is not None:
                if ch != "\x1a":
                    message += ch
                    continue
                # Сообщение кончилось Ctrl-Z; LF сразу после приглашения - хвост командной строки
                if message.startswith("\n"):
                    message = message[1:]
                sent += 1
                print(message, flush=True)
                answer(message + "\r\n+CMGS: %d\r\n\r\nOK\r\n" % sent)
                message = None
            elif ch == "\r":
                print(line, flush=True)
                if line.upper().startswith("AT+CMGS="):
                    answer(line + "\r\r\n> ")
                    message = ""
                else:
                    answer(line + "\r\r\nOK\r\n")
                line = ""
            elif ch != "\n":
                line += ch
except KeyboardInterrupt:
    pass
finally:
    os.remove(name)

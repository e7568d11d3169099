/*
 * Polls a chosen virtual key every 8 ms and prints "1" or "0" when its pressed state changes, plus
 * "c" when a second optional key goes down; a stdin reader thread changes both keys and exits the
 * process when input ends.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

class PttHelper {
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// Shared with the reader thread; volatile so the polling loop sees new key codes.
    /// </summary>
    static volatile int brief = 4;
    static volatile int cont = 0;

    static void Main() {
        new Thread(() => {
            int n;
            string line;
            while ((line = Console.ReadLine()) != null) {
                string[] parts = line.Trim().Split(' ');
                if (parts.Length == 2 && parts[0] == "b" && int.TryParse(parts[1], out n) && n >= 1 && n <= 255) {
                    brief = n;
                    continue;
                }
                // Zero is accepted here and turns the second key off.
                if (parts.Length == 2 && parts[0] == "c" && int.TryParse(parts[1], out n) && n >= 0 && n <= 255) {
                    cont = n;
                    continue;
                }
                // A bare number such as "17" also sets the first key.
                if (int.TryParse(line.Trim(), out n) && n >= 1 && n <= 255) {
                    brief = n;
                }
            }
            Environment.Exit(0);
        }) { IsBackground = true }.Start();

        bool wasDown = false;
        bool contWasDown = false;
        for (;;) {
            // The high bit 0x8000 of the result means the key is down now.
            bool down = (GetAsyncKeyState(brief) & 0x8000) != 0;
            if (down != wasDown) {
                Console.WriteLine(down ? "1" : "0");
                Console.Out.Flush();
                wasDown = down;
            }
            // Read once so that the check and the poll use the same value.
            int contKey = cont;
            if (contKey >= 1 && contKey != brief) {
                bool contDown = (GetAsyncKeyState(contKey) & 0x8000) != 0;
                if (contDown && !contWasDown) {
                    Console.WriteLine("c");
                    Console.Out.Flush();
                }
                contWasDown = contDown;
            } else {
                // Resetting here makes a held key count as a new press once it is enabled again.
                contWasDown = false;
            }
            Thread.Sleep(8);
        }
    }
}

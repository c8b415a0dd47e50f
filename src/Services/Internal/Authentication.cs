/*
 * Keeps one shared authentication key built from two inputs, valid only until its timer first
 * fires. RequestNewAuthenticationKey computes the key and starts a 500 ms timer under a lock.
 * TimerCallback then disposes that timer and clears the valid flag. GetAuthenticationKey hands out
 * the key only while the flag is set.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelvaNia.Services.Internal;

internal static class Authentication
{
    internal static Timer? m_Timer = null;
    internal static string m_AuthenticationKey = string.Empty;
    internal static bool m_bIsAuthenticationKeyValid = false;
    internal static readonly TimeSpan m_tsTimerTime = TimeSpan.FromMilliseconds(500);
    private static readonly object m_Lock = new();

    internal static void RequestNewAuthenticationKey(string strKey1, string strKey2)
    {
        if (strKey1 != null && strKey2 != null)
        {
            // Computing the key and replacing the timer happen under the same lock TimerCallback
            // takes, so the callback never sees them half done.
            lock (m_Lock)
            {
                //Update the Authentication token
                CalculateAuthenticationString(strKey1, strKey2);

                //Destroy the old timer
                m_Timer?.Dispose();

                //Start timer that invalidates the key; the timer is its own callback state
                m_Timer = new Timer(TimerCallback);
                // Both the due time and the period are 500 ms, but the first callback disposes the
                // timer, so the key lapses about 500 ms after each request.
                m_Timer.Change(m_tsTimerTime, m_tsTimerTime);
            }
        }

    }

    internal static void StopAuthenticationReqTimer()
    {
        m_Timer?.Dispose();

        m_bIsAuthenticationKeyValid = false;
    }

    internal static void TimerCallback(object? state)
    {
        // A callback of a timer already replaced leaves the new key and timer alone.
        lock (m_Lock)
        {
            try
            {
                if (m_Timer != null && m_Timer == state)
                {
                    m_Timer?.Dispose();
                    m_bIsAuthenticationKeyValid = false;
                }
            }
            catch (Exception)
            {
                if (m_Timer != null)
                {
                    m_Timer?.Dispose();
                    m_bIsAuthenticationKeyValid = false;
                }
            }
        }
    }

    internal static bool GetAuthenticationKey(out string strAuthenticationKey)
    {
        bool bRetVal = false;
        // Callers get the text INVALID and false whenever no key is currently valid.
        strAuthenticationKey = "INVALID";

        if (m_bIsAuthenticationKeyValid)
        {
            strAuthenticationKey = m_AuthenticationKey;
            bRetVal = true;
        }

        return bRetVal;
    }

    internal static void CalculateAuthenticationString(string strKey1, string strKey2)
    {
        m_AuthenticationKey = string.Empty;

        try
        {
            // If strKey2 is not an integer, the key stays empty and the flag is not set here.
            if (int.TryParse(strKey2, out int iKey2))
            {
                string strXORED = string.Empty;

                for (int i = 0; i < strKey1.Length; i++)
                {
                    // Each character is XORed with the integer and cut to its low byte, written as
                    // two lowercase hex digits: for "A" (0x41) and "1" the byte is 0x40, giving
                    // "40".
                    byte[] temp = { (byte)((strKey1[i] ^ iKey2) & 0xFF) };
                    strXORED += temp[0].ToString("x2");
                }

                byte[] bToMD5 = Encoding.UTF8.GetBytes(strXORED);
                byte[] bEndHash = MD5.HashData(bToMD5);
                // The key is the MD5 of the UTF-8 bytes of that hex text, written as 32 lowercase
                // hex digits without dashes.
                m_AuthenticationKey = BitConverter.ToString(bEndHash).Replace("-", string.Empty).ToLower();

                m_bIsAuthenticationKeyValid = true;
            }
        }
        catch (Exception)
        {
        }
    }
}

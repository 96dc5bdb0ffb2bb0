// net48 lacks a few newer BCL members that the code calls and Polyfill does not supply.
// Each is given here with the behaviour of the API it stands for, and nothing more.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace DorneVik;

/// <summary>The application colour modes of newer Windows Forms.</summary>
public enum SystemColorMode { Classic, System, Dark }

/// <summary>How a request's HTTP version may be chosen (net48 speaks HTTP/1.x only).</summary>
public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

internal static class Compat
{
    extension(TimeSpan span)
    {
        public double TotalMicroseconds => span.Ticks / 10.0;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    // Values of the properties below that net48 controls lack, kept per control.
    private static readonly ConditionalWeakTable<object, object> Stored = new();

    // net48 Windows Forms has no application-wide colour mode; the app's own Theme colours give
    // the dark look, so the requested mode has nothing to switch.
    extension(Application)
    {
        public static void SetColorMode(SystemColorMode mode) { }
    }

    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>Dim text shown while the box is empty and has no focus (net48 has no cue banner).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var cue) ? cue.Text : "";
            set
            {
                if (!Placeholders.TryGetValue(box, out var cue))
                {
                    cue = new Label { Dock = DockStyle.Fill, BackColor = Color.Transparent, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    void Refresh() { cue.Font = box.Font; cue.Visible = box.TextLength == 0 && !box.Focused; }
                    box.TextChanged += (_, _) => Refresh();
                    box.GotFocus += (_, _) => Refresh();
                    box.LostFocus += (_, _) => Refresh();
                    cue.Click += (_, _) => box.Focus();
                    box.Controls.Add(cue);
                    Placeholders.Add(box, cue);
                    Refresh();
                }
                cue.Text = value;
            }
        }
    }

    // net48 always shows the description inside the dialog; the flag is kept for the caller.
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => Stored.TryGetValue(dialog, out var flag) && (bool)flag;
            set { Stored.Remove(dialog); Stored.Add(dialog, value); }
        }
    }

    private static readonly ConditionalWeakTable<HttpClient, Tuple<Version, HttpVersionPolicy>> HttpVersions = new();

    extension(Environment)
    {
        /// <summary>Milliseconds since the system started; the monotonic clock behind Stopwatch counts from boot.</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("The old value cannot be empty.", nameof(oldValue));
            var result = new System.Text.StringBuilder(text.Length);
            int start = 0;
            for (int index = text.IndexOf(oldValue, comparisonType); index >= 0; index = text.IndexOf(oldValue, start, comparisonType))
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension<TKey, TValue>(System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> dictionary)
    {
        /// <summary>Removes the entry only while it still holds the given value.</summary>
        public bool TryRemove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(ArgumentOutOfRangeException)
    {
        public static void ThrowIfNegativeOrZero(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(paramName, value, $"{paramName} ('{value}') must be a non-negative and non-zero value.");
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension(System.Net.HttpVersion)
    {
        public static Version Version20 => new(2, 0);
    }

    extension(System.Net.HttpStatusCode)
    {
        public static System.Net.HttpStatusCode TooManyRequests => (System.Net.HttpStatusCode)429;
    }

    extension(HttpClient client)
    {
        public Version DefaultRequestVersion
        {
            get => HttpVersions.TryGetValue(client, out var value) ? value.Item1 : System.Net.HttpVersion.Version11;
            set { HttpVersions.Remove(client); HttpVersions.Add(client, Tuple.Create(value, client.DefaultVersionPolicy)); }
        }

        public HttpVersionPolicy DefaultVersionPolicy
        {
            get => HttpVersions.TryGetValue(client, out var value) ? value.Item2 : HttpVersionPolicy.RequestVersionOrLower;
            set { var version = client.DefaultRequestVersion; HttpVersions.Remove(client); HttpVersions.Add(client, Tuple.Create(version, value)); }
        }
    }

    extension(RSA rsa)
    {
        /// <summary>Imports a PEM "PUBLIC KEY" (SubjectPublicKeyInfo) or "RSA PUBLIC KEY" (PKCS#1).</summary>
        public void ImportFromPem(ReadOnlySpan<char> input)
        {
            string pem = input.ToString();
            int begin = pem.IndexOf("-----BEGIN ", StringComparison.Ordinal);
            int end = begin < 0 ? -1 : pem.IndexOf("-----END ", begin, StringComparison.Ordinal);
            if (begin < 0 || end < 0) throw new ArgumentException("No supported PEM key was found.", nameof(input));
            int bodyStart = pem.IndexOf("-----", begin + 11, StringComparison.Ordinal) + 5;
            string label = pem.Substring(begin + 11, bodyStart - 5 - begin - 11);
            byte[] der = Convert.FromBase64String(pem.Substring(bodyStart, end - bodyStart));
            int position = 0;
            if (label == "PUBLIC KEY")
            {
                ReadHeader(der, ref position, 0x30);
                position += ReadHeader(der, ref position, 0x30); // AlgorithmIdentifier
                ReadHeader(der, ref position, 0x03);
                position++; // unused-bits byte of the BIT STRING
            }
            else if (label != "RSA PUBLIC KEY") throw new ArgumentException("No supported PEM key was found.", nameof(input));
            ReadHeader(der, ref position, 0x30);
            rsa.ImportParameters(new RSAParameters { Modulus = ReadInteger(der, ref position), Exponent = ReadInteger(der, ref position) });
        }
    }

    private static int ReadHeader(byte[] der, ref int position, byte tag)
    {
        if (der[position++] != tag) throw new CryptographicException("The key is not valid DER.");
        int length = der[position++];
        if (length > 0x80)
        {
            int count = length & 0x7F;
            length = 0;
            while (count-- > 0) length = (length << 8) | der[position++];
        }
        return length;
    }

    private static byte[] ReadInteger(byte[] der, ref int position)
    {
        int length = ReadHeader(der, ref position, 0x02);
        int skip = der[position] == 0 ? 1 : 0;
        byte[] value = der.Skip(position + skip).Take(length - skip).ToArray();
        position += length;
        return value;
    }
}

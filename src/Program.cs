/*
 * Runs a console loop that captures fingerprint images from a scanner and uploads each one to a
 * web endpoint. Main first loads or prompts for an account number and API URL, each kept in a text
 * file. It then initializes the SDK and polls until device 0 opens, and sizes FPBuffer from the
 * image size read from the device. Each successful AcquireFingerprint result is written to a
 * grayscale PNG by SaveFingerprint and posted by UploadFingerprintAsync, which reads the shared
 * apiUrl field. Once Init has succeeded, the finally block always closes the device and terminates
 * the SDK.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using IO = System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using libzkfpcsharp;
using Newtonsoft.Json;

namespace FingerprintConsole
{
    class Program
    {
        /// <summary>
        /// Stays IntPtr.Zero until OpenDevice succeeds; the finally block relies on that to decide
        /// whether CloseDevice is needed.
        /// </summary>
        private static IntPtr mDevHandle = IntPtr.Zero;
        /// <summary>
        /// Receives the bytes written by each AcquireFingerprint call; its full length is passed as
        /// the capacity on every call.
        /// </summary>
        private static byte[] CapTmp = new byte[8192];
        /// <summary>
        /// Filled from device parameters 1 and 2; a zero left here means the read failed and the
        /// fallback size applies.
        /// </summary>
        private static int mfpWidth = 0;
        private static int mfpHeight = 0;
        /// <summary>
        /// One byte per pixel, row after row, allocated only after width and height are settled.
        /// </summary>
        private static byte[] FPBuffer;

        /// <summary>
        /// Relative paths, so they resolve against the working directory, unlike the fingerprints
        /// folder, which is placed under the executable's base directory.
        /// </summary>
        private static string accountFile = "account.txt";
        private static string urlFile = "url.txt";

        static string accountNumber = "";
        static string apiUrl = "";

        static void Main(string[] args)
        {
            Console.Title = "Jalderix Fingerprint Scanner Console";

            // 1. Get or ask account number
            accountNumber = GetOrAskAccountNumber();
            Console.WriteLine($"Using Account No: {accountNumber}\n");

            // 2. Get or ask API URL
            apiUrl = GetOrAskApiUrl();
            Console.WriteLine($"Using API URL: {apiUrl}\n");

            Console.WriteLine("Initializing fingerprint scanner...");

            // On failure the method returns before the try block, so Terminate is only ever called
            // after a successful Init.
            int ret = zkfp2.Init();
            if (ret != zkfperrdef.ZKFP_ERR_OK)
            {
                Console.WriteLine("❌ Failed to initialize fingerprint SDK, ret=" + ret);
                Console.WriteLine("Press Enter to exit...");
                Console.ReadLine();
                return;
            }

            Console.WriteLine("✅ Fingerprint SDK initialized successfully.");

            try
            {
                // Retries every 2 seconds until a device is counted and device 0 opens; the Q
                // check sits only in the failed-open branch.
                while (true)
                {
                    int count = zkfp2.GetDeviceCount();
                    Console.WriteLine($"[DEBUG] Devices found: {count}");

                    if (count < 1)
                    {
                        Console.WriteLine("No fingerprint device found. Please connect the scanner...");
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }

                    mDevHandle = zkfp2.OpenDevice(0);
                    if (mDevHandle != IntPtr.Zero)
                    {
                        Console.WriteLine("✅ Fingerprint device connected successfully!");
                        break;
                    }
                    else
                    {
                        Console.WriteLine("❌ Cannot open device. Please reconnect the scanner...");
                        System.Threading.Thread.Sleep(2000);
                        if (Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Q)
                        {
                            Console.WriteLine("Quitting by user request.");
                            return;
                        }
                    }
                }

                // Each parameter is a 4-byte value converted by ByteArray2Int; size is passed by
                // ref, so it is reset to 4 before the second call.
                byte[] paramValue = new byte[4];
                int size = 4;
                if (zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size) == zkfperrdef.ZKFP_ERR_OK)
                    zkfp2.ByteArray2Int(paramValue, ref mfpWidth);
                size = 4;
                if (zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size) == zkfperrdef.ZKFP_ERR_OK)
                    zkfp2.ByteArray2Int(paramValue, ref mfpHeight);
                // A failed read leaves 0, and the fallback applies: 256 x 360 gives a 92,160-byte
                // buffer.
                if (mfpWidth == 0) mfpWidth = 256;
                if (mfpHeight == 0) mfpHeight = 360;
                FPBuffer = new byte[mfpWidth * mfpHeight];

                int ret2 = -8;
                int cbcapTmp = CapTmp.Length;
                Console.WriteLine("Place your finger on the scanner...");
                // Limits the waiting message to one line per wait rather than one per 200 ms poll;
                // it is cleared after each capture.
                bool waitingMsgPrinted = false;

                while (true)
                {
                    // The key is read only if one is already waiting, so the poll never blocks on
                    // the console; breaking here still runs the finally cleanup.
                    if (Console.KeyAvailable && Console.ReadKey(true).Key == ConsoleKey.Q)
                    {
                        Console.WriteLine("Quitting by user request.");
                        break;
                    }

                    // Reset every pass because the length is passed by ref and the previous call
                    // may have changed it.
                    cbcapTmp = CapTmp.Length;
                    ret2 = zkfp2.AcquireFingerprint(mDevHandle, FPBuffer, CapTmp, ref cbcapTmp);

                    if (ret2 == zkfperrdef.ZKFP_ERR_OK)
                    {
                        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        string outDir = IO.Path.Combine(baseDir, "fingerprints");
                        IO.Directory.CreateDirectory(outDir);

                        // Local time down to the second, in yyyyMMdd_HHmmss form, follows the
                        // account number in the file name.
                        string fileName = $"fingerprint_{accountNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                        string fullPath = IO.Path.Combine(outDir, fileName);

                        SaveFingerprint(FPBuffer, mfpWidth, mfpHeight, fullPath);

                        Console.WriteLine($"✅ Fingerprint captured and saved as '{fileName}' in 'fingerprints' folder.\n");

                        // Blocks the capture loop until the upload ends; UploadFingerprintAsync
                        // catches its own exceptions, so Wait returns normally even when the
                        // upload fails.
                        Task.Run(() => UploadFingerprintAsync(fullPath, accountNumber)).Wait();

                        waitingMsgPrinted = false;
                        Console.WriteLine("Place your finger on the scanner for next capture...");
                        System.Threading.Thread.Sleep(500);
                    }
                    else if (ret2 == -8)
                    {
                        if (!waitingMsgPrinted)
                        {
                            Console.WriteLine("Waiting for finger...");
                            waitingMsgPrinted = true;
                        }
                        System.Threading.Thread.Sleep(200);
                    }
                    else
                    {
                        // Any other code is logged, and capture is retried after 200 ms without
                        // leaving the loop.
                        Console.WriteLine($"❌ Failed to capture fingerprint, error code: {ret2}");
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }
            finally
            {
                // The handle check covers quitting before OpenDevice ever succeeded.
                if (mDevHandle != IntPtr.Zero)
                {
                    zkfp2.CloseDevice(mDevHandle);
                    Console.WriteLine("Device closed.");
                }
                zkfp2.Terminate();
                Console.WriteLine("SDK terminated.");
                Console.WriteLine("\nPress Enter to exit...");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Returns the trimmed file contents whenever the file exists, even if empty. Otherwise it
        /// prompts until a non-blank value is given and saves it, so later runs skip the prompt. A
        /// null from ReadLine stays null through ?. and is re-prompted by IsNullOrEmpty.
        /// </summary>
        private static string GetOrAskAccountNumber()
        {
            if (IO.File.Exists(accountFile))
            {
                return IO.File.ReadAllText(accountFile).Trim();
            }
            else
            {
                Console.Write("Enter your Account Number: ");
                string acc = Console.ReadLine()?.Trim();
                while (string.IsNullOrEmpty(acc))
                {
                    Console.Write("Account Number cannot be empty. Please enter again: ");
                    acc = Console.ReadLine()?.Trim();
                }
                IO.File.WriteAllText(accountFile, acc);
                Console.WriteLine("\n✅ Account number saved successfully!");
                return acc;
            }
        }

        /// <summary>
        /// Same file-or-prompt pattern as GetOrAskAccountNumber, applied to the upload URL in
        /// url.txt.
        /// </summary>
        private static string GetOrAskApiUrl()
        {
            if (IO.File.Exists(urlFile))
            {
                return IO.File.ReadAllText(urlFile).Trim();
            }
            else
            {
                Console.Write("Enter API URL: ");
                string url = Console.ReadLine()?.Trim();
                while (string.IsNullOrEmpty(url))
                {
                    Console.Write("URL cannot be empty. Please enter again: ");
                    url = Console.ReadLine()?.Trim();
                }
                IO.File.WriteAllText(urlFile, url);
                Console.WriteLine("✅ API URL saved successfully!");
                return url;
            }
        }

        /// <summary>
        /// The palette maps each index i to gray (i, i, i), so every pixel byte shows as its own
        /// brightness. The buffer must hold at least width * height bytes.
        /// </summary>
        private static void SaveFingerprint(byte[] buffer, int width, int height, string filePath)
        {
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed))
            {
                ColorPalette palette = bmp.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                bmp.Palette = palette;

                BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                // Copies row by row because Stride is padded to a multiple of 4. For width 256 the
                // two match, but for width 250 destination rows start 252 bytes apart while source
                // rows start 250 apart.
                for (int y = 0; y < height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(buffer, y * width, bmpData.Scan0 + y * bmpData.Stride, width);
                bmp.UnlockBits(bmpData);

                bmp.Save(filePath, ImageFormat.Png);
            }
        }

        // ----------- Async upload function -----------
        private static async Task UploadFingerprintAsync(string filePath, string accountNo)
        {
            try
            {
                // Sets the allowed protocols process-wide, on every upload, before the client is
                // created.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                // The file stream must stay open until PostAsync has finished, because
                // StreamContent reads from it while sending.
                using (HttpClient client = new HttpClient())
                using (var form = new MultipartFormDataContent())
                using (var fs = new IO.FileStream(filePath, IO.FileMode.Open, IO.FileAccess.Read))
                {
                    // Sends two form fields: account_no as text, and image as PNG content carrying
                    // the file's own name.
                    form.Add(new StringContent(accountNo), "account_no");
                    var imageContent = new StreamContent(fs);
                    imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    form.Add(imageContent, "image", IO.Path.GetFileName(filePath));

                    client.Timeout = TimeSpan.FromMinutes(2);

                    var response = await client.PostAsync(apiUrl, form);
                    var json = await response.Content.ReadAsStringAsync();

                    Console.WriteLine($"[DEBUG] Server response: {json}");

                    // The body is parsed regardless of status code. Only success equal to true
                    // counts; otherwise message or a fallback text is printed. A body that is not
                    // JSON throws here and lands in the catch.
                    dynamic result = JsonConvert.DeserializeObject(json);
                    if (result != null && result.success == true)
                    {
                        Console.WriteLine("📤 Fingerprint uploaded successfully!");
                    }
                    else
                    {
                        Console.WriteLine($"⚠️ Upload failed: {(result?.message ?? "Unknown error")}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, the 2-minute timeout and parse errors are all only logged, so
                // capture carries on.
                Console.WriteLine($"❌ Upload error: {ex.Message}");
            }
        }
    }
}

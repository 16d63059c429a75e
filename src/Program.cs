using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SCI_Narrate
{
    class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine(@"SCI Narrate:  Created by Sam Porter, Aug 5th 2012.  Thanks go to the Google Translate API.");
			Console.WriteLine(@"Press <enter> key to stop/exit application.");
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = path;
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Filter = log_file_SCI; // Only watch print.txt
            // Add event handler.
            watcher.Changed += new FileSystemEventHandler(OnChanged);

            // Begin watching.
            watcher.EnableRaisingEvents = true;

            // Returning from Main would end the process and stop the watcher.
            Console.ReadLine(); // We need to keep the console loop active so it reads our OnChange events..
        }

        private static bool changedBit = false;      // Used to run script once per OnChanged event.
        private static string log_file_SCI = "print.txt";      // Text filename, (Parses with Punc).
        private static string path = System.IO.Directory.GetCurrentDirectory();    // Current working directory.
        // Define the event handlers. The source code assumes the Changed event will be triggered whenever there is a change in the indicated file.
        // Events arrive on pool threads; one handler runs at a time, so runs never share the flag or clips.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            // Each file write raises Changed twice, so the flag flips on every event and only
            // every second one does the work.
            changedBit = !changedBit;   // Changed Events are sent twice from one file write.
            if (changedBit == true)     // Used to run script once per OnChanged event.
            {
                string url;
                int x, i;

                // Queue up lines to read!
                List<string> lines = new List<string>();
                StreamReader streamRead = null;

                // Open print.txt file, feed it to the lines string.
                int attempts = 5;
                while (attempts > 0)    // Five attempts at reading log file seems fair.  Probably won't get through more than two.
                {
                    try
                    {
                        // The relative name resolves against the current directory, the same
                        // folder the watcher uses.
                        streamRead = new StreamReader(log_file_SCI);
                        attempts = -1;      // Success!
                    }
                    catch
                    {
                        attempts--;
                        Thread.Sleep(250); // Slows down our attempts a bit.  (4 times per second)
                    }
                }
                // A successful open sets attempts to -1, so 0 here means all five tries failed.
                if (attempts == 0) return;  // Failed to read log file after several attempts, give up.

                while ((url = streamRead.ReadLine()) != null)
                {
                    lines.Add(url);
                }
                streamRead.Close();
                streamRead.Dispose();

                // One client is reused for every request in this change.
                WebClient webClient = new WebClient();
                // For each line, enter it into Google Translate API
                x = 0;
                foreach (string line in lines)
                {
                    // Quotes are dropped; each piece is escaped where its address is built, spaces as "+".
                    string message = line.Replace("\"", "");
                    // The text is broken at full stops, exclamation marks and newlines so each
                    // request stays short. For example, "Hi. Go!" gives "Hi", " Go" and an empty
                    // piece.
                    string[] sentences = message.Split('.', '!', '\n');
                    foreach (string sent in sentences)
                    {
                        // Only pieces over 100 characters are split further, at commas. Empty
                        // pieces from consecutive delimiters are skipped.
                        if (sent.Length > 100)
                        {
                            // TTS engine cannot handle messages over 100 characters - Stop the insanity.
                            string[] sents = sent.Split(',');
                            foreach (string s in sents)
                            {
                                if (s.Length == 0) continue;
                                url = "http://translate.google.com/translate_tts?ie=UTF-8&tl=en&q=" + WebUtility.UrlEncode(s);
                                try
                                {
                                    // File names restart at output0 on every run of the handler,
                                    // overwriting the clips from the previous change.
                                    webClient.DownloadFile(url, path + "\\output" + x + ".mp3");
                                }
                                catch
                                {
                                    Console.WriteLine("Failed to download: {0}", url);
                                }
                                // The counter advances even when a download fails, so clip numbers
                                // stay in reading order. Playback then still tries that slot,
                                // which may hold an older clip or no file.
                                x++;
                            }

                        }
                        else if (sent.Length != 0)
                        {
                            url = "http://translate.google.com/translate_tts?ie=UTF-8&tl=en&q=" + WebUtility.UrlEncode(sent);
                            try
                            {
                                webClient.DownloadFile(url, path + "\\output" + x + ".mp3");
                            }
                            catch
                            {
                                Console.WriteLine("Failed to download: {0}", url);
                            }
                            x++;
                        }
                    }
                }
                webClient.Dispose();
                // Play final audio files in order -
                // Clips play one at a time, numbered from 0 to x-1, because each player call waits
                // for the last to finish.
                for (i = 0; i < x; i++)
                {
                    LaunchCommandLineApp(path + "\\output" + i + ".mp3");
                }
            }
        }
        
        private static void LaunchCommandLineApp(string arguments)
        {
            // This method uses Process class to start up the command-line app
            // and optionally pass in arguments.

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            // With shell execute off, the exe is started directly from the working directory path.
            startInfo.UseShellExecute = false;
            startInfo.FileName = path + "\\madplay.exe";

            // Hidden to ensure no pressing of keys disrupt playback.
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // The path is quoted because the working directory may contain spaces.
            startInfo.Arguments = "-q \"" + arguments + "\"";

            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Waiting blocks this handler until the clip ends, so clips never overlap.
                    exeProcess.WaitForExit();
                }
            }
            catch
            {
                Console.WriteLine("Failed to play: {0}", arguments);
            }
        }
    }

}

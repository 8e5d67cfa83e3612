// Stand-in for Windows' reg.exe over Mono's registry: "reg export KEY FILE [/Y]" writes the key
// and its subkeys in .reg format; "reg import FILE" writes them back. Exit code 0 ok, 1 error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace RegTool
{
    public static class Program
    {
        private const string Header = "Windows Registry Editor Version 5.00";

        public static int Main(string[] args)
        {
            try
            {
                if (args.Length >= 3 && args[0].Equals("export", StringComparison.OrdinalIgnoreCase))
                {
                    int slash = args[1].IndexOf('\\');
                    RegistryKey hive = Hive(slash < 0 ? args[1] : args[1].Substring(0, slash));
                    string subKey = slash < 0 ? "" : args[1].Substring(slash + 1);
                    using (RegistryKey key = hive.OpenSubKey(subKey))
                    {
                        if (key == null)
                        {
                            Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                            return 1;
                        }

                        StringBuilder text = new StringBuilder(Header + "\r\n");
                        // Mono keeps key names in lower case, so the path is written as the caller gave it.
                        Export(key, hive.Name + (slash < 0 ? "" : "\\" + subKey), text);
                        // Always writes over an existing file, whether or not /Y is given, where
                        // reg.exe asks before overwriting unless /Y is present; hex lists also
                        // stay on one line, where reg.exe wraps long ones with trailing
                        // backslashes.
                        File.WriteAllText(args[2], text.ToString(), Encoding.Unicode);
                    }
                }
                else if (args.Length >= 2 && args[0].Equals("import", StringComparison.OrdinalIgnoreCase))
                {
                    Import(File.ReadAllText(args[1]).Replace("\\\r\n", "").Replace("\\\n", "").Split('\n').Select(l => l.Trim()).ToList());
                }
                else
                {
                    Console.Error.WriteLine("ERROR: Invalid syntax.");
                    return 1;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ERROR: " + e.Message);
                return 1;
            }

            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static RegistryKey Hive(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKU":
                case "HKEY_USERS":
                    return Registry.Users;
                default:
                    // HKCC and HKEY_CURRENT_CONFIG are rejected here, though reg.exe accepts them.
                    throw new ArgumentException("Invalid key name.");
            }
        }

        private static void Export(RegistryKey key, string path, StringBuilder text)
        {
            text.Append("\r\n[" + path + "]\r\n");
            foreach (string name in key.GetValueNames())
            {
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                text.Append(name.Length == 0 ? "@=" : "\"" + Escape(name) + "\"=");
                switch (key.GetValueKind(name))
                {
                    case RegistryValueKind.String:
                        text.Append("\"" + Escape((string)value) + "\"");
                        break;
                    case RegistryValueKind.DWord:
                        text.Append("dword:" + ((int)value).ToString("x8"));
                        break;
                    case RegistryValueKind.QWord:
                        text.Append("hex(b):" + Hex(BitConverter.GetBytes((long)value)));
                        break;
                    case RegistryValueKind.ExpandString:
                        text.Append("hex(2):" + Hex(Encoding.Unicode.GetBytes((string)value + "\0")));
                        break;
                    case RegistryValueKind.MultiString:
                        text.Append("hex(7):" + Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0")));
                        break;
                    default:
                        text.Append("hex:" + Hex((byte[])value));
                        break;
                }

                text.Append("\r\n");
            }

            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    Export(subKey, path + "\\" + name, text);
                }
            }
        }

        private static void Import(List<string> lines)
        {
            if (lines.Count == 0 || lines[0].TrimStart('\uFEFF') != Header)
            {
                throw new InvalidDataException("The specified file is not a registry file.");
            }

            RegistryKey key = null;
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith(";")))
            {
                if (line.StartsWith("["))
                {
                    // A section like [-HKEY_CURRENT_USER\Software\X], which reg.exe import reads
                    // as deleting that key, reaches Hive with its minus sign and throws; a value
                    // line "name"=- is not read as a deletion either, because data with no colon
                    // makes the Substring at 154 throw.
                    string path = line.Trim('[', ']');
                    int slash = path.IndexOf('\\');
                    key?.Dispose();
                    key = slash < 0 ? Hive(path) : Hive(path.Substring(0, slash)).CreateSubKey(path.Substring(slash + 1));
                    continue;
                }

                int equals = line.StartsWith("@") ? 1 : NameEnd(line) + 1;
                string name = line.StartsWith("@") ? "" : Unescape(line.Substring(1, equals - 2));
                string data = line.Substring(equals + 1);
                if (data.StartsWith("\""))
                {
                    key.SetValue(name, Unescape(data.Substring(1, data.Length - 2)), RegistryValueKind.String);
                }
                else if (data.StartsWith("dword:"))
                {
                    key.SetValue(name, Convert.ToInt32(data.Substring(6), 16), RegistryValueKind.DWord);
                }
                else
                {
                    string kind = data.Substring(0, data.IndexOf(':'));
                    byte[] bytes = data.Substring(kind.Length + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b.Trim(), 16)).ToArray();
                    string chars = Encoding.Unicode.GetString(bytes);
                    switch (kind)
                    {
                        case "hex(b)":
                            key.SetValue(name, BitConverter.ToInt64(bytes, 0), RegistryValueKind.QWord);
                            break;
                        case "hex(2)":
                            key.SetValue(name, chars.TrimEnd('\0'), RegistryValueKind.ExpandString);
                            break;
                        case "hex(7)":
                            key.SetValue(name, chars.TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
                            break;
                        default:
                            key.SetValue(name, bytes, RegistryValueKind.Binary);
                            break;
                    }
                }
            }

            key?.Dispose();
        }

        /// <summary>
        /// The index of the quote that closes the value name at the start of the line.
        /// </summary>
        private static int NameEnd(string line)
        {
            int i = 1;
            while (line[i] != '"')
            {
                i += line[i] == '\\' ? 2 : 1;
            }

            return i;
        }

        private static string Hex(byte[] bytes)
        {
            return string.Join(",", bytes.Select(b => b.ToString("x2")));
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Unescape(string text)
        {
            return text.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }
}

//*******************************************************************************
// Stand-in for Windows' WMI (System.Management), whose package only throws off
// Windows. A query "... FROM Class ..." answers one object per line of the file
// named Class in the working directory, the line being its Caption; no file, no
// objects.
//*******************************************************************************
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementObject(string caption)
        {
            properties["Caption"] = caption;
        }

        public object this[string property_name] { get { return properties[property_name]; } }
    }

    public class ManagementObjectCollection : List<ManagementObject> { }

    public class ManagementObjectSearcher
    {
        private readonly string class_name;

        public ManagementObjectSearcher(string scope, string query)
        {
            class_name = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection objects = new ManagementObjectCollection();
            if (File.Exists(class_name))
                objects.AddRange(File.ReadAllLines(class_name).Where(line => line.Length > 0).Select(line => new ManagementObject(line)));
            return objects;
        }
    }
}

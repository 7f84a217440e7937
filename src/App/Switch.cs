/*
 * Defines Switch, an enum with exactly two states, Off and On.
 */
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Data.SQLite;
 
using System.Windows.Forms;

using Newtonsoft.Json;

namespace App { 
    public enum Switch
    {
        /// <summary>
        /// Off comes first, so it equals 0 and is the default value.
        /// </summary>
        Off, On
    } }

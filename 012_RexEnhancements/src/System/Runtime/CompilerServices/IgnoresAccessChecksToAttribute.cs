/*
 * Declares IgnoresAccessChecksToAttribute and applies it to the game's main assembly, so runtimes
 * that honor this attribute let compiled code reach that assembly's non-public members.
 */
using RoR2;
using RoR2.ContentManagement;
using HarmonyLib;
using EntityStates.Treebot;
using EntityStates;
using EntityStates.Treebot.Weapon;
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
            this.AssemblyName = assemblyName;
        }
        public string AssemblyName { get; }
    }
}

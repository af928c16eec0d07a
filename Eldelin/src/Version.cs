/*
 * An immutable version record holding an integer machine value, a display string and a branch
 * name, all fixed at construction.
 */
namespace Eldelin
{
    public class Version
    {
        public int MachineValue { get; private set; }
        public string DisplayVersion { get; private set; }
        public string Branch { get; private set; }

        public Version(int machinevalue, string displayversion, string branch)
        {
            MachineValue = machinevalue;
            DisplayVersion = displayversion;
            Branch = branch;
        }
    }
}

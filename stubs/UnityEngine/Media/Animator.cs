// Stand-in for UnityEngine.Animator: no animation; it keeps the integer parameters set on it so they
// can be read back (bools and triggers are taken and dropped).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public void SetBool(string name, bool value) { }
        public void SetInteger(string name, int value) => ints[name] = value;
        public int GetInteger(string name) => ints.TryGetValue(name, out int v) ? v : 0;
        public void SetTrigger(string name) { }
        public void ResetTrigger(string name) { }
    }
}

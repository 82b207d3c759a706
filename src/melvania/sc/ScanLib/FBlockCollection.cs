using System.Collections;
using System.Collections.Generic;

namespace melvania.sc.ScanLib
{
    /// <summary>
    /// The manager's blocks by role; one block per role, the last registered wins.
    /// </summary>
    public class FBlockCollection
    {
        private readonly Dictionary<FBRole, FunctionalBlock> m_blocks = new Dictionary<FBRole, FunctionalBlock>();

        public FunctionalBlock this[FBRole role]
        {
            get
            {
                FunctionalBlock fb;
                return m_blocks.TryGetValue(role, out fb) ? fb : null;
            }
        }

        public void AddFunctionalBlock(FBRole role, FunctionalBlock fb)
        {
            m_blocks[role] = fb;
        }

        /// <summary>
        /// Each registered block once, also when it holds several roles.
        /// </summary>
        public IEnumerable AllBlocks
        {
            get
            {
                var all = new List<FunctionalBlock>();
                foreach (FunctionalBlock fb in m_blocks.Values)
                    if (fb != null && !all.Contains(fb))
                        all.Add(fb);
                return all;
            }
        }

        public void Clear()
        {
            m_blocks.Clear();
        }
    }
}

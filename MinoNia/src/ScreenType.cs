using System;

namespace MinoNia {
    /// <summary>
    /// LCD Screen Type
    /// </summary>
    enum ScreenType { 
        /// <summary>
        /// Implicit values 0 and 1; renaming keeps the values, reordering swaps them.
        /// </summary>
        bit4_160128,
        bit16_240135,

    }

    
}

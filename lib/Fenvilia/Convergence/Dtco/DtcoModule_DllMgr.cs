/*
 * Holds a board number and a PDK version number fixed at construction. Board is set to 2, with 1
 * assigned only if that assignment threw, and PDKVersion is set to 9999. Only Board is exposed,
 * read-only, through CurrentBoard.
 */
using Microsoft.Win32;
using Fenvilia.Convergence.Logging;
using Fenvilia.Convergence.RegistryManager;

namespace Fenvilia.Convergence.Dtco
{
    internal class type_board
    {
        //default
        private int Board;
        private int PDKVersion;

        public type_board()
        {
            //  check board version
            try
            {
                Board = 2;
            }
            catch
            {
                Board = 1;
            }
            //check PDK version
            PDKVersion = 9999;
        }

        public int CurrentBoard
        {
            get { return Board; }
        }
       
    }
}

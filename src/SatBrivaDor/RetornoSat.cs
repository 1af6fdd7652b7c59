/*
 * Serializable pair of a session number and the SAT reply text.
 */
using System;

namespace SatBrivaDor
{
    [Serializable]
    class RetornoSat
    {
        public string numeroSessao { get; set; }

        public string respostaSat { get; set; }
    }
}

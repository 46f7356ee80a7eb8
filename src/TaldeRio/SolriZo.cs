/*
 * Declares an empty class with only a parameterless constructor.
 */
using DALSA.SaperaProcessing.CPro;
using DALSA.SaperaProcessing.CProOcr;

namespace TaldeRio
{
    public class SolriZo
    {
        public SolriZo()
		{
		}
    }
}

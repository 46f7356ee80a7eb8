/*
 * Declares an empty subclass of the Sapera CProImage type that adds no members.
 */
namespace SolriZo
{
    public class CyretixImage: DALSA.SaperaProcessing.CPro.CProImage
    {
        public CyretixImage()
        {
        }
    }
}

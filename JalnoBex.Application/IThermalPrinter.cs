/*
 * Stands for a printer that receives a whole raw byte payload in one write.
 */
using JalnoBex.Domain;

namespace JalnoBex.Application
{
    public interface IThermalPrinter
    {
        void Write(byte[] payload);
    }
}

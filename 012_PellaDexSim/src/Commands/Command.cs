/*
 * Abstract base record that holds Player. Every record in these files derives from it and passes
 * its own Player up.
 */
namespace PellaDex.Sim.Commands
{
    public abstract record Command(int Player);
}

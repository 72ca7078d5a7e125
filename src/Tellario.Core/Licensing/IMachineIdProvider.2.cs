namespace Tellario.Core.Licensing;

public interface IMachineIdProvider
{
    string GetMachineId();
}

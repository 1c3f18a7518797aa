using CYRODOR.LibBase;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Tests.LibDetalhamento;

public class BaseCyrodorTests
{
    [Fact]
    public void ScriptDaBase_EmbarcadoNoInstalador()
    {
        // The script for BaseCyrodor.Script must be found and must contain BaseCyrodor.Registro.
        var sql = DetalhamentoInstaller.ScriptBase(BaseCyrodor.Script);
        Assert.NotNull(sql);
        Assert.Contains(BaseCyrodor.Registro, sql);
        // A name with no embedded script gives null.
        Assert.Null(DetalhamentoInstaller.ScriptBase("base0.sql"));
    }
}

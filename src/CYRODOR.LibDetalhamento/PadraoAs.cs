/*
 * Keeps a client's AS databases recoverable before the program changes them, and puts them back on
 * request. Preparar runs before any write: GarantirBackup makes a COPY_ONLY .bak of ASTORDETAILS
 * or ASTORSETTINGS under Pasta and records it in backups.json, then PadronizarNomes renames
 * factory RunName values from the INT list to BRA in one transaction, saving the old names in a
 * side table. AgendarRestauracao turns backups.json into restaurar.json, writes the embedded
 * PowerShell script, registers it in RunOnce and starts it at once. Every file path is derived
 * from Pasta, so UsarPasta must be called before anything else if another folder is wanted. The
 * creation time of restaurar.json is the shared clock LiberarPendenteVencido uses to drop a
 * restore left pending too long.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CYRODOR.LibDetalhamento
{
    /// <summary>
    /// O padrão do AS do cliente. Antes de mexer num banco do Advance Steel, o CYRODOR faz o backup
    /// (.bak em CYRODOR\BackupAS, registrado em backups.json). Depois passa os nomes de fábrica da lista
    /// de INT para o padrão CYRODOR (BRA) e guarda os de antes na tabela CYRODOR_bkp_Padrao_Nomes.
    ///
    /// Restaurar agenda a volta dos backups (restaurar.json) por um script em disco
    /// (restaurar_as.ps1). O script roda na hora ou no próximo logon (RunOnce). Com o AS aberto,
    /// ele espera até 12 horas para o AS fechar.
    /// </summary>
    internal static class PadraoAs
    {
        public const string RecursoNomes = "cyrodor/detalhamento/nomes_bra.json";
        public const string ArquivoNomesBundle = "CYRODOR.NomesBra.json";
        /// <summary>Tabela com o nome de fábrica antes do padrão, para a restauração.</summary>
        public const string TabelaBkpNomes = "CYRODOR_bkp_Padrao_Nomes";

        // se o script não conseguiu restaurar (AS aberto), ele se repõe no logon seguinte
        public const string ChaveRunOnce = "!CYRODOR_RestaurarAS";
        /// <summary>
        /// Older value name: AgendarRestauracao, TirarRunOnce and the script all delete it, so
        /// after any of them only ChaveRunOnce can remain.
        /// </summary>
        public const string ChaveRunOnceAntiga = "CYRODOR_RestaurarAS";
        /// <summary>
        /// Opened under Registry.CurrentUser, so the entry runs only at the next logon of the same
        /// user.
        /// </summary>
        const string RegRunOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// Only these databases get a backup: GarantirBackup returns null for any other name, and
        /// PodeGravar lets other names through without preparation. Matching ignores case.
        /// </summary>
        public static readonly string[] BancosComBackup = { "ASTORDETAILS", "ASTORSETTINGS" };

        // o prazo conta do agendamento: o script, ao tentar e falhar, regrava o pendente mas mantém a data de criação do arquivo (Set-Content)
        public const int DiasPendenteMax = 7;       // pendente da restauração mais velho que isso é cancelado e conta que falhou
        public const int Versao = 1;

        /// <summary>
        /// Started with -Pasta. It exits at once if restaurar.json is gone and takes a session
        /// mutex so that a second copy exits. It waits in 20-second steps for acad to end (up to 12
        /// hours) and stops the AS LocalDB instances to free their files. For each entry it copies
        /// the current .mdf/.ldf into antes_restaurar_&lt;stamp&gt;, then restores the .bak onto
        /// the same paths through a throwaway instance and detaches it. Failed entries are written
        /// back to restaurar.json and RunOnce is set again. On full success it removes the pending
        /// file, the RunOnce value and the launcher marker.
        /// </summary>
        public const string ScriptRestaurar =
            @"param([string]$Pasta, [string]$Processo = 'acad', [string]$InstanciasAs = '^AdvanceSteel\d{4}$', [double]$Horas = 12," + "\r\n" +
            @"      [string]$ChaveReg = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\RunOnce', [string]$Marcador = '')" + "\r\n" +
            @"# CYRODOR Tools: volta os bancos do Advance Steel ao backup do cliente (feito antes do padrão CYRODOR). Gerado pelo CYRODOR; pode apagar depois." + "\r\n" +
            @"# (Processo, InstanciasAs, Horas, ChaveReg e Marcador: só para teste, o CYRODOR usa os padrões.)" + "\r\n" +
            @"$ErrorActionPreference = 'Stop'" + "\r\n" +
            @"$log = Join-Path $Pasta 'restaurar.log'" + "\r\n" +
            @"function L([string]$m) { Add-Content -Path $log -Value ((Get-Date -Format 'dd/MM/yyyy HH:mm:ss') + ' ' + $m) -Encoding UTF8 }" + "\r\n" +
            @"$pend = Join-Path $Pasta 'restaurar.json'" + "\r\n" +
            @"$nomeRun = '!CYRODOR_RestaurarAS'" + "\r\n" +
            @"function TirarRunOnce { foreach ($n in @($nomeRun, 'CYRODOR_RestaurarAS')) { Remove-ItemProperty -Path $ChaveReg -Name $n -ErrorAction SilentlyContinue } }" + "\r\n" +
            @"# o Windows apaga o valor do RunOnce ao rodar: sem restaurar (AS aberto, falha) o script se põe de novo para o próximo logon" + "\r\n" +
            @"function PorRunOnce {" + "\r\n" +
            @"  try {" + "\r\n" +
            @"    if (-not (Test-Path $ChaveReg)) { New-Item -Path $ChaveReg -Force | Out-Null }" + "\r\n" +
            @"    $cmd = 'powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File ""' + $PSCommandPath + '"" -Pasta ""' + $Pasta + '""'" + "\r\n" +
            @"    Set-ItemProperty -Path $ChaveReg -Name $nomeRun -Value $cmd" + "\r\n" +
            @"    Remove-ItemProperty -Path $ChaveReg -Name 'CYRODOR_RestaurarAS' -ErrorAction SilentlyContinue" + "\r\n" +
            @"  } catch { L ('RunOnce: ' + $_.Exception.Message) }" + "\r\n" +
            @"}" + "\r\n" +
            @"if (-not (Test-Path $pend)) { TirarRunOnce; exit 0 }" + "\r\n" +
            @"$mutex = New-Object System.Threading.Mutex($false, 'Local\CYRODOR.RestaurarAS')" + "\r\n" +
            @"if (-not $mutex.WaitOne(0)) { exit 0 }" + "\r\n" +
            @"try {" + "\r\n" +
            @"  $fim = (Get-Date).AddHours($Horas)" + "\r\n" +
            @"  $aberto = $false" + "\r\n" +
            @"  while (Get-Process -Name $Processo -ErrorAction SilentlyContinue) {" + "\r\n" +
            @"    if ((Get-Date) -gt $fim) { $aberto = $true; break }" + "\r\n" +
            @"    Start-Sleep -Seconds 20" + "\r\n" +
            @"  }" + "\r\n" +
            @"  if ($aberto) { L 'Advance Steel ainda aberto: fica para o próximo logon'; PorRunOnce; exit 0 }" + "\r\n" +
            @"  $exe = $null" + "\r\n" +
            @"  foreach ($v in '150','160','170') { $p = Join-Path $env:ProgramFiles ""Microsoft SQL Server\$v\Tools\Binn\SqlLocalDB.exe""; if (Test-Path $p) { $exe = $p } }" + "\r\n" +
            @"  if (-not $exe) { $c = Get-Command SqlLocalDB.exe -ErrorAction SilentlyContinue; if ($c) { $exe = $c.Source } }" + "\r\n" +
            @"  if (-not $exe) { L 'SqlLocalDB.exe não encontrado: nada restaurado, fica para o próximo logon'; PorRunOnce; exit 1 }" + "\r\n" +
            @"  # SqlLocalDB.exe sem parar o script (no PowerShell 5.1 a saída de erro de um .exe vira exceção com Stop)" + "\r\n" +
            @"  function N { $o = $ErrorActionPreference; $ErrorActionPreference = 'Continue'; try { $r = & $exe @args 2>&1 | ForEach-Object { ""$_"" } } finally { $ErrorActionPreference = $o }; return $r }" + "\r\n" +
            @"  # as LocalDB do AS soltam os arquivos (o AS está fechado)" + "\r\n" +
            @"  foreach ($n in (N info)) { if ($n.Trim() -match $InstanciasAs) { N stop $n.Trim() | Out-Null } }" + "\r\n" +
            @"  $itens = @(Get-Content $pend -Raw -Encoding UTF8 | ConvertFrom-Json)" + "\r\n" +
            @"  $resto = @()" + "\r\n" +
            @"  $stamp = Get-Date -Format 'yyyyMMdd_HHmmss'" + "\r\n" +
            @"  $inst = 'MTArestaurar'" + "\r\n" +
            @"  function Exec([string]$sql) {" + "\r\n" +
            @"    $c = New-Object System.Data.SqlClient.SqlConnection(""Server=(localdb)\$inst;Integrated Security=true;Pooling=false;Connect Timeout=60"")" + "\r\n" +
            @"    $c.Open(); try { $k = $c.CreateCommand(); $k.CommandTimeout = 900; $k.CommandText = $sql; $t = New-Object System.Data.DataTable; $r = $k.ExecuteReader(); $t.Load($r); return ,$t } finally { $c.Close() }" + "\r\n" +
            @"  }" + "\r\n" +
            @"  function Run([string]$sql) {" + "\r\n" +
            @"    $c = New-Object System.Data.SqlClient.SqlConnection(""Server=(localdb)\$inst;Integrated Security=true;Pooling=false;Connect Timeout=60"")" + "\r\n" +
            @"    $c.Open(); try { $k = $c.CreateCommand(); $k.CommandTimeout = 900; $k.CommandText = $sql; [void]$k.ExecuteNonQuery() } finally { $c.Close() }" + "\r\n" +
            @"  }" + "\r\n" +
            @"  function Lit([string]$s) { ""N'"" + $s.Replace(""'"", ""''"") + ""'"" }" + "\r\n" +
            @"  foreach ($e in $itens) {" + "\r\n" +
            @"    try {" + "\r\n" +
            @"      if (-not (Test-Path $e.Bak)) { L (""sem o backup "" + $e.Bak + "": "" + $e.Mdf + "" mantido""); continue }" + "\r\n" +
            @"      $ldf = $e.Ldf; if (-not $ldf) { $ldf = [IO.Path]::Combine([IO.Path]::GetDirectoryName($e.Mdf), [IO.Path]::GetFileNameWithoutExtension($e.Mdf) + '_log.ldf') }" + "\r\n" +
            @"      $guarda = Join-Path $Pasta (""antes_restaurar_$stamp"")" + "\r\n" +
            @"      New-Item -ItemType Directory -Force $guarda | Out-Null" + "\r\n" +
            @"      $nome = [IO.Path]::GetFileNameWithoutExtension($e.Bak)" + "\r\n" +
            @"      if (Test-Path $e.Mdf) { Copy-Item $e.Mdf (Join-Path $guarda ($nome + '.mdf')) -Force }" + "\r\n" +
            @"      if (Test-Path $ldf) { Copy-Item $ldf (Join-Path $guarda ($nome + '_log.ldf')) -Force }" + "\r\n" +
            @"      $ver = $e.LocalDb; if (-not $ver) { $ver = '15.0' }" + "\r\n" +
            @"      N stop $inst -k | Out-Null; N delete $inst | Out-Null" + "\r\n" +
            @"      N create $inst $ver -s | Out-Null" + "\r\n" +
            @"      $fl = Exec (""RESTORE FILELISTONLY FROM DISK = "" + (Lit $e.Bak))" + "\r\n" +
            @"      $moves = @(); foreach ($f in $fl.Rows) { if ($f.Type -eq 'L') { $moves += ""MOVE "" + (Lit $f.LogicalName) + "" TO "" + (Lit $ldf) } else { $moves += ""MOVE "" + (Lit $f.LogicalName) + "" TO "" + (Lit $e.Mdf) } }" + "\r\n" +
            @"      $db = 'CYRODOR_restaurar_' + $stamp" + "\r\n" +
            @"      Run (""RESTORE DATABASE [$db] FROM DISK = "" + (Lit $e.Bak) + "" WITH REPLACE, "" + ($moves -join ', '))" + "\r\n" +
            @"      Run (""ALTER DATABASE [$db] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC master.dbo.sp_detach_db @dbname = N'$db', @skipchecks = 'true'"")" + "\r\n" +
            @"      L (""restaurado: "" + $e.Mdf + "" (backup de "" + $e.Quando + ""; o que havia antes ficou em "" + $guarda + "")"")" + "\r\n" +
            @"    } catch { L (""falhou: "" + $e.Mdf + "": "" + $_.Exception.Message); $resto += $e }" + "\r\n" +
            @"    finally { N stop $inst -k | Out-Null; N delete $inst | Out-Null }" + "\r\n" +
            @"  }" + "\r\n" +
            @"  # Set-Content mantém a data de criação do restaurar.json: o prazo do pendente (7 dias, no CYRODOR) conta do agendamento" + "\r\n" +
            @"  if ($resto.Count -gt 0) { ConvertTo-Json @($resto) -Depth 3 | Set-Content $pend -Encoding UTF8; L 'fica pendente para o próximo logon'; PorRunOnce; exit 1 }" + "\r\n" +
            @"  Remove-Item $pend -Force" + "\r\n" +
            @"  TirarRunOnce" + "\r\n" +
            @"  # o launcher confere de novo na próxima vez (o marcador dizia ""já instalado"")" + "\r\n" +
            @"  $marc = $Marcador; if (-not $marc) { $marc = Join-Path $env:LOCALAPPDATA 'CYRODOR\Launcher\detalhamento.json' }" + "\r\n" +
            @"  if (Test-Path $marc) { Remove-Item $marc -Force }" + "\r\n" +
            @"  L 'Advance Steel de volta ao backup do cliente.'" + "\r\n" +
            @"} catch {" + "\r\n" +
            @"  L ('erro: ' + $_.Exception.Message + ' — fica para o próximo logon'); PorRunOnce; exit 1" + "\r\n" +
            @"} finally { $mutex.ReleaseMutex() }" + "\r\n";

        /// <summary>
        /// Null means the default folder under LocalApplicationData. It is set only through
        /// UsarPasta.
        /// </summary>
        static string _pasta;
        public static string Pasta
        {
            // Computed on every read, so a change through UsarPasta also moves every file path
            // derived below.
            get { return _pasta ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRODOR", "BackupAS"); }
        }
        /// <summary>Usa outra pasta no lugar da padrão.</summary>
        public static void UsarPasta(string pasta) { _pasta = pasta; }
        public static string ArquivoBackups { get { return Path.Combine(Pasta, "backups.json"); } }
        public static string ArquivoEstado { get { return Path.Combine(Pasta, "estado.json"); } }
        /// <summary>
        /// Its creation time, not its content, marks when the restore was scheduled (see
        /// PendenteDesde).
        /// </summary>
        public static string ArquivoPendente { get { return Path.Combine(Pasta, "restaurar.json"); } }
        public static string ArquivoScript { get { return Path.Combine(Pasta, "restaurar_as.ps1"); } }
        public static string ArquivoLog { get { return Path.Combine(Pasta, "restaurar.log"); } }

        #region Lista de nomes

        /// <summary>
        /// One list entry: in table Tabela, the row whose [Key] is Chave has the factory name Int
        /// in the INT base and Bra in the BRA standard.
        /// </summary>
        public sealed record NomeFabrica(string Tabela, long Chave, string Int, string Bra);

        /// <summary>Os nomes: por tabela, a lista de [Key, Int, Bra] (Key de 64 bits).</summary>
        public static List<NomeFabrica> LerNomes(string json)
        {
            var r = new List<NomeFabrica>();
            using (var doc = JsonDocument.Parse(json))
            {
                // The root must have a Tabelas object whose property names are tables and whose
                // values are arrays of [key, int, bra]. For example
                // {"Tabelas":{"T":[[5,"Beam","Viga"]]}} gives NomeFabrica("T", 5, "Beam", "Viga").
                // A missing Tabelas, a non-numeric key or a short array throws; null strings
                // become empty.
                foreach (var t in doc.RootElement.GetProperty("Tabelas").EnumerateObject())
                    foreach (var n in t.Value.EnumerateArray())
                        r.Add(new NomeFabrica(t.Name, n[0].GetInt64(), n[1].GetString() ?? "", n[2].GetString() ?? ""));
            }
            return r;
        }
        public static List<NomeFabrica> LerNomes(Stream s)
        {
            // Reads the whole stream as UTF-8, and the reader disposes the stream.
            using (var r = new StreamReader(s, Encoding.UTF8)) return LerNomes(r.ReadToEnd());
        }

        /// <summary>
        /// One rename: the RunName of row Chave in Tabela goes from De to Para. De also guards the
        /// UPDATE in PadronizarNomes.
        /// </summary>
        public sealed record TrocaNome(string Tabela, long Chave, string De, string Para);
        /// <summary>
        /// When Trocas is empty, Motivo says why and nothing is changed. Motivo is null only when
        /// there are renames to apply.
        /// </summary>
        public sealed record PlanoNomes(List<TrocaNome> Trocas, int JaBra, int Mantidos, string Motivo);

        /// <summary>O que trocar, nome a nome (tabela + chave). O que está no INT vai para o BRA e o que
        /// já é igual ao BRA não se mexe. Um nome que não é INT nem BRA fica como está e entra na conta dos
        /// mantidos. Se menos de 80% da lista bate com o INT ou o BRA, a base de fábrica é outra: então não
        /// troca nada e diz por quê.</summary>
        public static PlanoNomes Decidir(
            IReadOnlyList<NomeFabrica> nomes,
            IReadOnlyDictionary<(string, long), string> atuais)
        {
            var trocas = new List<TrocaNome>();
            int jaBra = 0, mantidos = 0;
            // se só parte da lista bate, é outra base de fábrica — aí não troca nada
            int reconhecidos = 0;
            foreach (var n in nomes)
            {
                // An entry whose row was not read (missing table or row, or null RunName) goes
                // into no count, but it still counts in total below.
                if (!atuais.TryGetValue((n.Tabela, n.Chave), out var atual)) continue;
                // Comparisons are ordinal, so a name differing from BRA or INT only by case counts
                // as neither and is kept.
                if (string.Equals(atual, n.Bra, StringComparison.Ordinal)) { jaBra++; continue; }
                if (!string.Equals(atual, n.Int, StringComparison.Ordinal)) { mantidos++; continue; }
                // Always equal to trocas.Count at this point; it is kept separate for the ratio
                // below.
                reconhecidos++;
                trocas.Add(new TrocaNome(n.Tabela, n.Chave, atual, n.Bra));
            }
            int total = nomes.Count;
            // Checked before the ratio, so a database that matches nothing gets a plain reason
            // rather than the ratio message.
            if (trocas.Count == 0) return new PlanoNomes(trocas, jaBra, mantidos, jaBra > 0 ? "nomes de fábrica já no padrão CYRODOR" : "sem nomes de fábrica INT");
            // Total is the whole list, including entries not found in the database. Example: 100
            // entries with 60 INT and 15 already BRA gives 75 < 80, so nothing is renamed and the
            // 60 move into the kept count. With 70 INT and 15 BRA, 85 ≥ 80 and all 70 renames go
            // ahead.
            if (reconhecidos + jaBra < 0.8 * total)
                return new PlanoNomes(new List<TrocaNome>(), jaBra, mantidos + reconhecidos, $"base de fábrica diferente da INT/BRA ({reconhecidos + jaBra} de {total} batem) — nomes mantidos");
            return new PlanoNomes(trocas, jaBra, mantidos, null);
        }

        /// <summary>Lê o RunName das tabelas da lista que existem no banco e decide o que trocar. As trocas
        /// são feitas numa transação. O nome de antes fica guardado em CYRODOR_bkp_Padrao_Nomes.</summary>
        public static PlanoNomes PadronizarNomes(DbConnection c, IReadOnlyList<NomeFabrica> nomes, Action<string> log = null)
        {
            // Current RunName per (table, key) for the listed tables. A table that is skipped or
            // empty adds nothing, which Decidir treats as not found.
            var atuais = new Dictionary<(string, long), string>();
            foreach (var t in nomes.Select(n => n.Tabela).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Tables that fail Pacote.NomeValido, or that are not dbo user tables, are skipped
                // before their name is pasted into SQL.
                if (!Pacote.NomeValido(t) || !Existe(c, null, t)) continue;
                using (var cmd = Cmd(c, null, $"SELECT [Key], RunName FROM [{t}] WHERE RunName IS NOT NULL")) // as linhas sem RunName não entram
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        if (!r.IsDBNull(0)) atuais[(t, Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture))] = Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture) ?? "";
            }
            var plano = Decidir(nomes, atuais);
            // Without renames the database is not touched at all, not even the backup table; the
            // reason is only logged.
            if (plano.Trocas.Count == 0) { if (plano.Motivo != null) log?.Invoke(plano.Motivo); return plano; }

            // c must be open. Every insert into the backup table and every UPDATE commits together
            // or not at all.
            using (var tx = c.BeginTransaction())
            {
                try
                {
                    // Created inside the same transaction, so a rollback also removes a table
                    // created here.
                    if (!Existe(c, tx, TabelaBkpNomes))
                        using (var cmd = Cmd(c, tx, $"CREATE TABLE {TabelaBkpNomes} (Tabela nvarchar(128) NOT NULL, [Key] bigint NOT NULL, RunName nvarchar(400) NULL, Quando datetime NOT NULL, CONSTRAINT PK_{TabelaBkpNomes} PRIMARY KEY (Tabela, [Key]))"))
                            cmd.ExecuteNonQuery();
                    foreach (var t in plano.Trocas)
                    {
                        // guarda o nome de antes (só a primeira vez) e troca onde ainda é o INT
                        using (var cmd = Cmd(c, tx, $"IF NOT EXISTS (SELECT 1 FROM {TabelaBkpNomes} WHERE Tabela = @t AND [Key] = @k) INSERT INTO {TabelaBkpNomes} (Tabela, [Key], RunName, Quando) VALUES (@t, @k, @n, GETDATE())",
                            ("@t", t.Tabela), ("@k", t.Chave), ("@n", t.De)))
                            cmd.ExecuteNonQuery();
                        // The RunName = @d guard turns the UPDATE into a no-op if the row stopped
                        // holding the INT name after it was read.
                        using (var cmd = Cmd(c, tx, $"UPDATE [{t.Tabela}] SET RunName = @p WHERE [Key] = @k AND RunName = @d", ("@p", t.Para), ("@k", t.Chave), ("@d", t.De)))
                            cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                catch { try { tx.Rollback(); } catch { } throw; }
                log?.Invoke($"{plano.Trocas.Count} nome(s) de fábrica INT → padrão CYRODOR (BRA) em {plano.Trocas.Select(t => t.Tabela).Distinct().Count()} tabela(s); antes em {TabelaBkpNomes}");
                return plano;
            }
        }
        #endregion

        #region Backup antes de mexer

        /// <summary>
        /// One entry of both backups.json and restaurar.json. The script reads Bak, Mdf, Ldf,
        /// LocalDb and Quando by these property names, so renaming them breaks the restore.
        /// </summary>
        public sealed class EntradaBackup
        {
            /// <summary>
            /// May be null. The script then uses &lt;mdf name&gt;_log.ldf in the .mdf folder.
            /// </summary>
            public string Ldf { get; set; }
            public string Banco { get; set; } = "";
            public string Mdf { get; set; } = "";
            public string Bak { get; set; } = "";
            /// <summary>
            /// LocalDB version for the temporary restore instance, e.g. "15.0" from server major
            /// version 15. When empty, the script uses 15.0.
            /// </summary>
            public string LocalDb { get; set; } = "";
            /// <summary>
            /// Local time as text. It is only shown in the script's log line.
            /// </summary>
            public string Quando { get; set; } = "";
            public string Origem { get; set; } = "";
        }

        /// <summary>
        /// Contents of estado.json, written by GravarEstado. LerEstado returns a default instance
        /// (Desligado false) when the file is missing or unreadable.
        /// </summary>
        public sealed class Estado
        {
            public bool Desligado { get; set; }
            public string Quando { get; set; }
            public string Motivo { get; set; }
        }

        /// <summary>Nome do .bak, tirado do caminho do .mdf: versão do AS + a pasta que vem depois + banco.
        /// Se o caminho não tem a versão, o nome leva o hash do caminho.</summary>
        public static string NomeBak(string mdf, string banco)
        {
            string[] partes = mdf.Replace('/', '\\').Split('\\');
            string versao = "";
            string pasta = "";
            // If several segments carry the prefix, the last one wins, because the loop keeps
            // overwriting versao and pasta. Example: version segment "… 2024" followed by "Brazil"
            // and banco astordetails gives AS2024_BRAZIL_ASTORDETAILS.bak.
            for (int i = 0; i < partes.Length; i++)
                if (partes[i].StartsWith("Advance Steel ", StringComparison.OrdinalIgnoreCase))
                {
                    versao = partes[i].Substring("Advance Steel ".Length).Trim();
                    if (i + 1 < partes.Length) pasta = partes[i + 1];
                }
            string nome = (versao.Length > 0 ? "AS" + versao + "_" : "") + (pasta.Length > 0 ? pasta.ToUpperInvariant() + "_" : "") + banco.ToUpperInvariant();
            // Without a version, the name gets 8 hex digits of the hash of the upper-cased path.
            // Two different paths are then unlikely to share a .bak, while paths differing only in
            // case map alike.
            if (versao.Length == 0) nome += "_" + Hash8(mdf.ToUpperInvariant());
            // Invalid file-name characters, and then spaces, become underscores, so the result is
            // a single file name directly inside Pasta.
            foreach (var ch in Path.GetInvalidFileNameChars()) nome = nome.Replace(ch, '_');
            return nome.Replace(' ', '_') + ".bak";
        }
        private static string Hash8(string s)
        {
            // First 4 hash bytes as 8 uppercase hex digits, since BitConverter writes uppercase
            // with dashes.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").Substring(0, 8);
        }

        /// <summary>Precisa gravar um backup? Só quando não há backup deste .mdf cujo .bak ainda exista.</summary>
        public static bool PrecisaBackup(IEnumerable<EntradaBackup> existentes, string mdf, Func<string, bool> arquivoExiste)
        {
            // A record counts only while its .bak exists, so deleting a .bak by hand makes the
            // next GarantirBackup take a new one. .mdf paths match ignoring case.
            return !existentes.Any(e => string.Equals(e.Mdf, mdf, StringComparison.OrdinalIgnoreCase) && arquivoExiste(e.Bak));
        }

        public static List<EntradaBackup> LerBackups(string arquivo = null)
        {
            try
            {
                // arquivo lets a caller read another file; null means backups.json in Pasta.
                string a = arquivo ?? ArquivoBackups;
                if (File.Exists(a)) return JsonSerializer.Deserialize<List<EntradaBackup>>(File.ReadAllText(a)) ?? new List<EntradaBackup>();
            }
            catch { }
            return new List<EntradaBackup>();
        }
        private static void GravarBackups(List<EntradaBackup> l)
        {
            Directory.CreateDirectory(Pasta);
            // Rewrites the whole file as UTF-8 without BOM, so callers pass the full list read by
            // LerBackups plus their additions.
            File.WriteAllText(ArquivoBackups, JsonSerializer.Serialize(l, Json), new UTF8Encoding(false));
        }
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>Faz o backup (COPY_ONLY) de um banco do AS que ainda não tem backup válido. O .bak
        /// vai para a Pasta e fica registrado em backups.json. Devolve o caminho do .bak, ou null.</summary>
        public static string GarantirBackup(DbConnection c, string banco, string origem, Action<string> log = null)
        {
            // Returns null at once for other databases, without querying c.
            if (!BancosComBackup.Contains(banco, StringComparer.OrdinalIgnoreCase)) return null;
            string mdf = null, ldf = null;
            // Reads the files of the current database of c, so c must already be connected to
            // banco. Type 0 is data and 1 is log; only the first of each is kept.
            using (var cmd = Cmd(c, null, "SELECT physical_name, type FROM sys.database_files"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string p = r.GetString(0);
                    int type = Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
                    if (type == 0 && mdf == null) mdf = p; else if (type == 1 && ldf == null) ldf = p;
                }
            if (mdf == null) throw new InvalidOperationException("sem o arquivo .mdf do banco " + banco);

            var lista = LerBackups();
            // Null also means a usable backup of this .mdf already exists.
            if (!PrecisaBackup(lista, mdf, File.Exists)) return null;

            Directory.CreateDirectory(Pasta);
            string bak = Path.Combine(Pasta, NomeBak(mdf, banco));
            // A leftover file with the same name is never overwritten: a yyyyMMdd_HHmmss suffix is
            // added before .bak.
            if (File.Exists(bak)) bak = Path.Combine(Pasta, Path.GetFileNameWithoutExtension(bak) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".bak");

            string versao;
            // The server's major version becomes LocalDb (e.g. 15 → "15.0"), the version the
            // script asks SqlLocalDB to create for the restore.
            using (var cmd = Cmd(c, null, "SELECT CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(10))"))
                versao = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";

            // The database name has ] doubled inside brackets, and the file path goes as a
            // parameter. COPY_ONLY leaves the server's own backup sequence as it is. INIT
            // overwrites any backup sets already in the file.
            string id = c.Database.Replace("]", "]]");
            using (var cmd = Cmd(c, null, "BACKUP DATABASE [" + id + "] TO DISK = @f WITH COPY_ONLY, INIT, NAME = N'CYRODOR: AS do cliente antes do padrão CYRODOR'", ("@f", bak)))
                cmd.ExecuteNonQuery();

            lista.Add(new EntradaBackup
            {
                Banco = banco.ToUpperInvariant(), Mdf = mdf, Ldf = ldf, Bak = bak, LocalDb = versao.Length > 0 ? versao + ".0" : "",
                Quando = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Origem = origem
            });
            // Recorded only after BACKUP succeeds. A failing BACKUP throws here and leaves
            // backups.json unchanged.
            GravarBackups(lista);
            log?.Invoke("backup do AS do cliente: " + banco + " → " + bak);
            return bak;
        }

        /// <summary>Antes de mexer num banco do AS: faz o backup e, no ASTORDETAILS, padroniza a lista de
        /// nomes. Devolve o que foi feito.</summary>
        public static List<string> Preparar(DbConnection c, string banco, string origem, IReadOnlyList<NomeFabrica> nomes, Action<string> log = null)
        {
            var feitos = new List<string>();
            // The backup comes first, so names are renamed only after the copy exists. If
            // GarantirBackup throws, nothing is renamed.
            string bak = GarantirBackup(c, banco, origem, log);
            if (bak != null) feitos.Add("backup do " + banco + ": " + bak);
            // Renames happen only in ASTORDETAILS, and only when a name list is given.
            if (nomes != null && banco.Equals("ASTORDETAILS", StringComparison.OrdinalIgnoreCase))
            {
                var plano = PadronizarNomes(c, nomes, log);
                if (plano.Trocas.Count > 0) feitos.Add($"{plano.Trocas.Count} nome(s) de fábrica do AS em inglês (INT) passados para o padrão CYRODOR em português");
            }
            return feitos;
        }

        public static Estado LerEstado()
        {
            try
            {
                // As in LerBackups, a missing or unreadable file gives defaults instead of an
                // exception.
                if (File.Exists(ArquivoEstado)) return JsonSerializer.Deserialize<Estado>(File.ReadAllText(ArquivoEstado)) ?? new Estado();
            }
            catch { }
            return new Estado();
        }
        public static void GravarEstado(bool desligado, string motivo)
        {
            Directory.CreateDirectory(Pasta);
            // Replaces the whole file. Quando is local time.
            File.WriteAllText(ArquivoEstado, JsonSerializer.Serialize(new Estado
            {
                Desligado = desligado,
                Motivo = motivo,
                Quando = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            }, Json), new UTF8Encoding(false));
        }
        #endregion

        #region Restauração agendada

        public enum Pendente { Nenhum, Ativo, Vencido }
        /// <summary>Estado do pendente: se existe há até <paramref name="dias"/> dias, está ativo; se é mais velho, está vencido.</summary>
        public static Pendente DecidirPendente(DateTime? desde, DateTime agora, int dias = DiasPendenteMax)
        {
            if (desde == null) return Pendente.Nenhum;
            // Strictly older than dias is expired: with 7, exactly 7.0 days is still active and
            // 7.01 is expired. A creation time in the future gives negative days and stays active.
            return (agora - desde.Value).TotalDays > dias ? Pendente.Vencido : Pendente.Ativo;
        }
        /// <summary>Quando o pendente foi agendado (CreationTime do restaurar.json, que o script regrava sem mudar); null sem pendente.</summary>
        public static DateTime? PendenteDesde
        {
            get
            {
                // Creation time is local, matching the DateTime.Now callers compare it with. Any
                // IO error reads as no pending restore.
                try { return File.Exists(ArquivoPendente) ? (DateTime?)File.GetCreationTime(ArquivoPendente) : null; }
                catch { return null; }
            }
        }
        public static bool RestauracaoPendente
        {
            // Only an active pending restore blocks. An expired one reads false here, even before
            // LiberarPendenteVencido removes it.
            get { return DecidirPendente(PendenteDesde, DateTime.Now) == Pendente.Ativo; }
        }
        /// <summary>Cancela o pendente só se ele está vencido e não há desligamento.</summary>
        public static bool CancelarVencido(Pendente p, bool desligado) { return p == Pendente.Vencido && !desligado; }
        /// <summary>Tira o pendente vencido (fica guardado na pasta como restaurar_vencido_*.json) e tira o RunOnce.
        /// Devolve a mensagem da falha, ou null quando não há pendente vencido para cancelar.</summary>
        public static string LiberarPendenteVencido(bool desligado, Action<string> log = null)
        {
            var desde = PendenteDesde;
            // Returns null without touching anything when there is no pending file, when it is
            // still active, or when desligado is true.
            if (desde == null || !CancelarVencido(DecidirPendente(desde, DateTime.Now), desligado)) return null;
            // The move with overwrite keeps the expired list for inspection. If the move fails,
            // the file is deleted so it does not stay pending.
            try { File.Move(ArquivoPendente, Path.Combine(Pasta, "restaurar_vencido_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json"), true); }
            catch (Exception e) { log?.Invoke("restaurar AS: guardar o pendente vencido: " + e.Message); try { File.Delete(ArquivoPendente); } catch { } }
            // Without this, the script would still start at logon, only to find no restaurar.json
            // and exit.
            TirarRunOnce();
            // Shows the scheduling date taken from the pending file's creation time.
            string msg = $"A volta do Advance Steel ao backup de antes do CYRODOR (agendada em {desde.Value:dd/MM/yyyy}) não aconteceu em {DiasPendenteMax} dias " +
                $"(motivo em {ArquivoLog}). Ela foi cancelada e o CYRODOR volta a conferir o padrão neste AS. Para tentar de novo: Restaurar o meu AS.";
            log?.Invoke("restaurar AS: " + msg);
            return msg;
        }

        /// <summary>Pode mexer nos bancos do AS sozinho? Só sem desligamento, sem restauração pendente e fora do banco-fonte.</summary>
        public static bool AutomaticoPermitido(bool desligado, bool restauracaoPendente, bool bancoFonte)
        {
            // All three must be false, e.g. an active pending restore alone is enough to forbid
            // automatic changes.
            return !desligado && !restauracaoPendente && !bancoFonte;
        }
        /// <summary>Pode gravar no banco? Sim para o banco-fonte, para um banco que não precisa de backup e para um banco já preparado.</summary>
        public static bool PodeGravar(string banco, bool bancoFonte, IReadOnlyCollection<string> preparados)
        {
            // ASTORDETAILS and ASTORSETTINGS are writable only once they appear in preparados
            // (ignoring case), unless bancoFonte is true.
            return bancoFonte || !BancosComBackup.Contains(banco, StringComparer.OrdinalIgnoreCase) || preparados.Contains(banco, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Backups para a restauração: um por caminho do .mdf, só os que ainda estão.</summary>
        public static List<EntradaBackup> QuaisRestaurar(IEnumerable<EntradaBackup> backups, Func<string, bool> arquivoExiste)
        {
            // Drops entries with an empty path or a missing .bak. Among entries for the same .mdf
            // (ignoring case), the first in file order is kept, which is the earliest recorded,
            // since GarantirBackup appends.
            return backups.Where(b => b.Bak.Length > 0 && b.Mdf.Length > 0 && arquivoExiste(b.Bak))
                .GroupBy(b => b.Mdf, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        public enum AcaoRestaurar { Nada, Agora, QuandoFecharAs }
        public static AcaoRestaurar DecidirRestaurar(int backups, bool asAberto)
        {
            // Zero backups means nothing to do, whatever asAberto says.
            return backups == 0 ? AcaoRestaurar.Nada : (asAberto ? AcaoRestaurar.QuandoFecharAs : AcaoRestaurar.Agora);
        }
        /// <summary>Agenda a restauração. Grava o estado e o restaurar.json com os backups, e põe o script em disco
        /// (o comando do RunOnce aponta para ele). Depois inicia o script para tentar na hora. Devolve o que fez.</summary>
        public static (AcaoRestaurar, List<EntradaBackup>) AgendarRestauracao(bool asAberto, bool desligar, string motivo, Action<string> log = null)
        {
            // backups.json is read again on each call.
            var backups = QuaisRestaurar(LerBackups(), File.Exists);
            var acao = DecidirRestaurar(backups.Count, asAberto);
            // The state is written even when there is nothing to restore, so desligar and motivo
            // are recorded either way.
            GravarEstado(desligar, motivo);
            if (acao == AcaoRestaurar.Nada) { log?.Invoke("restaurar AS: nenhum backup do cliente"); return (acao, backups); }
            Directory.CreateDirectory(Pasta);
            // Overwrites any earlier pending list with the current backups.
            File.WriteAllText(ArquivoPendente, JsonSerializer.Serialize(backups, Json), new UTF8Encoding(false));
            // Set explicitly because an overwritten file keeps its old creation time, and the
            // expiry in DecidirPendente must count from this scheduling.
            try { File.SetCreationTime(ArquivoPendente, DateTime.Now); } catch { }
            // Written with a BOM so Windows PowerShell reads the script's accented text as UTF-8.
            File.WriteAllText(ArquivoScript, ScriptRestaurar, new UTF8Encoding(true));
            string cmd = ComandoScript();
            try
            {
                // RunOnce is set before the script starts, so a failed start or a closed session
                // still gets a retry at the next logon. The script removes the value once it
                // succeeds.
                using (var k = Registry.CurrentUser.CreateSubKey(RegRunOnce))
                {
                    // The old value name is removed so only the current one runs.
                    k?.DeleteValue(ChaveRunOnceAntiga, false);
                    k?.SetValue(ChaveRunOnce, cmd);
                }
            }
            catch (Exception e) { log?.Invoke("restaurar AS: RunOnce: " + e.Message); }
            try
            {
                // Started without waiting. A RunOnce copy in the same session finds the mutex
                // taken and exits.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", ArgsScript())
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            }
            catch (Exception e) { log?.Invoke("restaurar AS: iniciar o script: " + e.Message + " (roda no próximo logon)"); }
            // acao only changes this message. The script waits for the AS process to close in both
            // cases.
            log?.Invoke($"restaurar AS ({motivo}): {backups.Count} banco(s) agendado(s), " + (acao == AcaoRestaurar.Agora ? "agora" : "quando o AS fechar"));
            return (acao, backups);
        }

        /// <summary>Cancela o agendamento pendente e tira o RunOnce.</summary>
        public static bool CancelarRestauracao()
        {
            // Reports whether a pending file existed, even if deleting it then fails.
            bool pend = File.Exists(ArquivoPendente);
            try { if (pend) File.Delete(ArquivoPendente); } catch { }
            // The RunOnce value is removed even when no pending file existed.
            TirarRunOnce();
            return pend;
        }
        private static void TirarRunOnce()
        {
            try
            {
                // OpenSubKey returns null when the key is missing, and then there is nothing to
                // delete. Any registry error is ignored.
                using (var k = Registry.CurrentUser.OpenSubKey(RegRunOnce, true))
                {
                    k?.DeleteValue(ChaveRunOnce, false);
                    k?.DeleteValue(ChaveRunOnceAntiga, false);
                }
            }
            catch { }
        }
        private static string ArgsScript()
        {
            // Used as-is for the immediate start and, with the executable in front
            // (ComandoScript), as the RunOnce value.
            return $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{ArquivoScript}\" -Pasta \"{Pasta}\"";
        }
        public static string ComandoScript()
        {
            return "powershell.exe " + ArgsScript();
        }

        internal static bool Existe(DbConnection c, DbTransaction? tx, string tabela)
        {
            // OBJECT_ID with 'U' matches only user tables, looked up as dbo.[name] with ] doubled.
            // The name travels as a parameter rather than as SQL text.
            using (var cmd = Cmd(c, tx, "SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN 0 ELSE 1 END", ("@t", "dbo.[" + tabela.Replace("]", "]]") + "]")))
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }
        /// <summary>
        /// Each command gets a 600-second timeout and the given transaction (null outside one).
        /// SqlClient requires every command on a connection with an open transaction to carry it,
        /// which is why PadronizarNomes passes tx each time. Null values become DBNull, and the
        /// caller disposes the command.
        /// </summary>
        internal static DbCommand Cmd(DbConnection c, DbTransaction? tx, string sql, params (string, object?)[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = tx;
            cmd.CommandTimeout = 600;
            foreach (var (nome, valor) in args)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = nome;
                p.Value = valor ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }
        #endregion
    }
}

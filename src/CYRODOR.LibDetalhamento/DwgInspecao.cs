using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CYRODOR.LibDetalhamento;

/// <summary>
/// Olha dentro de um desenho e diz se ele foi feito com o AUTOCAD PADRÃO ou se
/// traz objetos do ADVANCE STEEL, e qual a versão do formato DWG. Os nomes das
/// classes do Advance (Ast*, AST*) são procurados na seção de classes quando o
/// formato é lido; nos demais casos, por busca bruta no arquivo inteiro.
/// </summary>
internal static class DwgInspecao
{
    public sealed class Resultado
    {
        /// <summary>AC1014 (R14) a AC1032 (AutoCAD 2018+). "" se não é DWG.</summary>
        public string Versao { get; init; } = "";
        /// <summary>Nomes de objetos do Advance Steel encontrados; vazia = é o AutoCAD padrão.</summary>
        public List<string> ClassesAs { get; init; } = new();
        /// <summary>A seção de classes foi lida?</summary>
        public bool Confiavel { get; init; }
        public string? Erro { get; init; }

        public bool EhDwg          => Versao.StartsWith("AC10", StringComparison.Ordinal);
        public bool TemObjetosAs   => ClassesAs.Count > 0;
        public bool VersaoCompativel => Array.IndexOf(VersoesCompativeis, Versao) >= 0;

        public override string ToString() =>
            (Versao.Length == 0 ? "não é DWG" : Versao)
            + (TemObjetosAs ? " com objetos do Advance Steel (" + string.Join(", ", ClassesAs) + ")" : "")
            + (Erro is not null ? " [" + Erro + "]" : "");
    }

    /// <summary>Versões do formato DWG aceitas.</summary>
    internal static readonly string[] VersoesCompativeis = { "AC1015", "AC1018", "AC1021", "AC1024", "AC1027", "AC1032" };

    /// <summary>
    /// Ano do Advance Steel DESTA licença.
    /// </summary>
    internal const int AnoDoDono = 2026;

    private static readonly Regex NomeAs = new(@"\b(Ast[A-Z][A-Za-z0-9_]{2,}|AST[A-Z0-9_]{4,})\b", RegexOptions.Compiled);

    /// <summary>
    /// Desenho com objetos do Advance que vem de um ano que não é o atual:
    /// pela impressão digital de uma entrega conhecida, pelo ano gravado no
    /// carimbo ou, sem carimbo, por ser símbolo do pacote com ano diferente
    /// do desta licença.
    /// </summary>
    internal static bool DeOutroAs(Resultado r, string? sha256, int? anoGravado, int anoAtual, bool simboloDoPacote = false)
    {
        if (!r.TemObjetosAs) return false;
        if (sha256 is not null && EntreguesComAs.TryGetValue(sha256, out var pinado) && pinado != anoAtual)
            return true;
        if (anoGravado.HasValue)
            return anoAtual > 0 && anoGravado.Value != anoAtual;
        return simboloDoPacote && anoAtual > 0 && anoAtual != AnoDoDono;
    }

    /// <summary>
    /// Impressões digitais (SHA-256) das entregas conhecidas que trazem objeto
    /// do Advance no próprio DWG, com o ano do Advance de cada uma.
    /// </summary>
    internal static readonly Dictionary<string, int> EntreguesComAs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2be33d4f8cd2d71728541c15008e650f4f49fe62cfc933e3a56725484cf21ae2"] = 2026,
        ["36a8c248b27ec0f7c9e32d0b437909091bb4a97d9ca7d2f8eaa6fafe4bfb3938"] = 2026,
    };

    internal static Resultado Inspecionar(string path)
    {
        // FileStream com sharing total: o arquivo pode estar aberto no AutoCAD.
        byte[] bytes;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            bytes = new byte[fs.Length];
            int lidos = 0;
            while (lidos < bytes.Length)
            {
                int n = fs.Read(bytes, lidos, bytes.Length - lidos);
                if (n <= 0) break;
                lidos += n;
            }
        }
        catch (Exception ex)
        {
            return new Resultado { Erro = "não consegui ler o arquivo: " + ex.Message };
        }
        return Inspecionar(bytes);
    }

    internal static Resultado Inspecionar(byte[] f)
    {
        if (f.Length < 256) return new Resultado { Erro = "arquivo pequeno demais para ser DWG" };

        // 1) Versão: 6 bytes ASCII no início de TODO DWG, desde o R13.
        string versao = Encoding.ASCII.GetString(f, 0, 6);
        if (!Regex.IsMatch(versao, @"^AC10[0-9]{2}$"))
            return new Resultado { Erro = "não é DWG" };

        // 2) Seção de classes: é onde o Advance anuncia os seus objetos.
        try
        {
            byte[]? classes = versao switch
            {
                "AC1018" or "AC1024" or "AC1027" or "AC1032" => SecaoR2004(f, "AcDb:Classes"),
                "AC1015" => SecaoR15Classes(f),
                _        => null,
            };
            if (classes is not null)
                return new Resultado { Versao = versao, ClassesAs = AcharComDeslocamento(classes), Confiavel = true };

            // Seção não lida: busca bruta no arquivo inteiro.
            return new Resultado { Versao = versao, ClassesAs = Achar(f), Confiavel = false, Erro = "seção de classes não lida (busca bruta)" };
        }
        catch (Exception ex)
        {
            return new Resultado { Versao = versao, ClassesAs = Achar(f), Confiavel = false, Erro = "seção de classes ilegível: " + ex.Message };
        }
    }

    /// <summary>
    /// Nomes de objeto na seção de classes, procurados também com os bytes
    /// deslocados de 1 a 7 bits, porque os dados da seção não são alinhados a byte.
    /// </summary>
    private static List<string> AcharComDeslocamento(byte[] b)
    {
        var achados = new SortedSet<string>(Achar(b), StringComparer.OrdinalIgnoreCase);
        var mv = new byte[b.Length];
        for (int k = 1; k < 8; k++)
        {
            for (int p = 0; p < b.Length; p++)
                mv[p] = (byte)((b[p] << k) | (p + 1 < b.Length ? b[p + 1] >> 8 - k : 0));
            foreach (string s in Achar(mv))
                achados.Add(s);
        }
        return achados.ToList();
    }

    private static List<string> Achar(byte[] b)
    {
        var achados = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // ASCII, mas também UTF-16LE no offset 0 e no ímpar.
        foreach (string hay in new[] { Encoding.ASCII.GetString(b), Utf16(b, 0), Utf16(b, 1) })
            foreach (Match m in NomeAs.Matches(hay))
                achados.Add(m.Value);

        // ASTERISK não é nome de objeto do Advance.
        achados.RemoveWhere(n => n.StartsWith("ASTERISK", StringComparison.OrdinalIgnoreCase));

        return achados.ToList();
    }

    /// <summary>Texto UTF-16LE a partir de <paramref name="inicio"/>, com o que não é ASCII imprimível trocado por espaço.</summary>
    private static string Utf16(byte[] b, int inicio)
    {
        int n = (b.Length - inicio) / 2;
        var letras = new char[n];
        for (int i = 0; i < n; i++)
        {
            int c = b[inicio + 2 * i] | (b[inicio + 2 * i + 1] << 8);
            letras[i] = c >= 0x20 && c < 0x7F ? (char)c : ' ';
        }
        return new string(letras);
    }

    // ----------------------------------------------------------------------
    // Formatos antigos (little endian)

    private static int I32(byte[] b, int p) => BitConverter.ToInt32(b, p);

    /// <summary>R2000: localizadores de seção no cabeçalho do arquivo.</summary>
    private static byte[]? SecaoR15Classes(byte[] f)
    {
        // 0x15: nº de localizadores, cada um com recordNumber(byte), offset(u32), size(u32).
        int n = I32(f, 0x15);
        for (int i = 0; i < n && i < 16; i++)
        {
            byte rec = f[0x19 + i * 9];
            int off  = I32(f, 0x1A + i * 9);
            int size = I32(f, 0x1E + i * 9);
            if (rec == 1 && off > 0 && size > 0 && off + size <= f.Length)
            {
                var pag = new byte[size];
                Array.Copy(f, off, pag, 0, size);
                return pag;
            }
        }
        return null;
    }

    // ----------------------------------------------------------------------
    // R2004+ : página do sistema + LZ77

    /// <summary>R2004 e posteriores: cabeçalho embaralhado, mapa de páginas, mapa de seções e LZ77.</summary>
    private static byte[]? SecaoR2004(byte[] f, string nome)
    {
        // Cabeçalho de 108 bytes embaralhado no offset 0x80 do arquivo.
        var e = new byte[108];
        uint seed = 1;
        for (int i = 0; i < 108; i++)
        {
            seed = seed * 0x343FD + 0x269EC3;
            e[i] = (byte)(f[0x80 + i] ^ (byte)(seed >> 16));
        }
        long posMapaPaginas = BitConverter.ToInt64(e, 84) + 256; // posição do mapa de páginas
        int idMapaSecoes    = I32(e, 92);                        // id do mapa de seções

        // Mapa de páginas.
        int pos = checked((int)posMapaPaginas);
        int tamMapaPaginas = I32(f, pos + 4), tamCompMapaPaginas = I32(f, pos + 8);
        if (tamMapaPaginas <= 0 || tamMapaPaginas > 64 << 20) throw new InvalidDataException("mapa de páginas inválido");
        var mapaPaginas = new byte[tamMapaPaginas + 64];
        Descompactar(f, pos + 20, tamCompMapaPaginas, mapaPaginas, 0);

        var paginas = new Dictionary<int, long>();
        long ofs = 0x100;
        for (int i = 0; i + 8 <= tamMapaPaginas; )
        {
            int id = I32(mapaPaginas, i), size = I32(mapaPaginas, i + 4);
            i += 8;
            if (id < 0) i += 16; // lacuna
            else paginas[id] = ofs;
            ofs += size;
        }

        // Mapa de seções, identificado pelo id lido do cabeçalho.
        if (!paginas.TryGetValue(idMapaSecoes, out long secOfs)) throw new InvalidDataException("sem mapa de seções");
        pos = checked((int)secOfs);
        int tamMapaSecoes = I32(f, pos + 4), tamCompMapaSecoes = I32(f, pos + 8);
        if (tamMapaSecoes <= 0 || tamMapaSecoes > 64 << 20) throw new InvalidDataException("mapa de seções inválido");
        var mapaSecoes = new byte[tamMapaSecoes + 64];
        Descompactar(f, pos + 20, tamCompMapaSecoes, mapaSecoes, 0);

        int n = I32(mapaSecoes, 0);
        for (int i = 20, k = 0; k < n && i + 96 <= tamMapaSecoes; k++)
        {
            long tamSecao  = BitConverter.ToInt64(mapaSecoes, i);
            int pc         = I32(mapaSecoes, i + 8);
            int pg         = I32(mapaSecoes, i + 12);
            int compressao = I32(mapaSecoes, i + 20);
            string nomeSecao = Encoding.ASCII.GetString(mapaSecoes, i + 32, 64).TrimEnd('\0');
            i += 96;
            if (nomeSecao != nome) { i += pc * 16; continue; }

            // Dados no miolo de cada página, após um cabeçalho de 32 bytes.
            long cap = Math.Max(tamSecao, (long)pc * pg) + 64;
            if (cap > 256 << 20) throw new InvalidDataException("seção grande demais");
            var saida = new byte[cap];
            for (int j = 0; j < pc; j++)
            {
                int id = I32(mapaSecoes, i); long delta = BitConverter.ToInt64(mapaSecoes, i + 8);
                i += 16;
                if (!paginas.TryGetValue(id, out long pageOfs)) continue;
                int p = checked((int)pageOfs);
                uint secMask = 0x4164536BU ^ (uint)p; // máscara = 0x4164536B ^ offset absoluto da página
                int tamDados = I32(f, p + 8) ^ (int)secMask;
                if (compressao == 2) Descompactar(f, p + 32, tamDados, saida, (int)delta);
                else Array.Copy(f, p + 32, saida, (int)delta, Math.Min(tamDados, f.Length - p - 32));
            }
            return saida;
        }
        return null;
    }

    /// <summary>LZ77 do DWG R2004+.</summary>
    private static void Descompactar(byte[] src, int pos, int compSize, byte[] dst, int dpos)
    {
        int start = pos, d = dpos;
        int litLeft = ComprimentoLiterais(ref pos, out byte op);
        Array.Copy(src, pos, dst, d, litLeft); pos += litLeft; d += litLeft;
        op = 0;

        while (pos - start < compSize)
        {
            if (op == 0) op = src[pos++];
            int len, matchOfs, litLen;
            if (op >= 0x40)
            {
                len = ((op & 0xF0) >> 4) - 1;
                matchOfs = (src[pos++] << 2) | ((op & 0x0C) >> 2);
                if ((op & 3) != 0) { litLen = op & 3; op = 0; }
                else litLen = ComprimentoLiterais(ref pos, out op);
            }
            else if (op >= 0x21 && op <= 0x3F)
            {
                len = op - 0x1E;
                matchOfs = OffsetDoisBytes(ref pos, out litLen);
                if (litLen != 0) op = 0;
                else litLen = ComprimentoLiterais(ref pos, out op);
            }
            else if (op == 0x20)
            {
                len = ComprimentoLongo(ref pos) + 0x21;
                matchOfs = OffsetDoisBytes(ref pos, out litLen);
                if (litLen != 0) op = 0;
                else litLen = ComprimentoLiterais(ref pos, out op);
            }
            else if (op >= 0x12 && op <= 0x1F)
            {
                len = (op & 0x0F) + 2;
                matchOfs = OffsetDoisBytes(ref pos, out litLen) + 0x3FFF;
                if (litLen != 0) op = 0;
                else litLen = ComprimentoLiterais(ref pos, out op);
            }
            else if (op == 0x10)
            {
                len = ComprimentoLongo(ref pos) + 9;
                matchOfs = OffsetDoisBytes(ref pos, out litLen) + 0x3FFF;
                if (litLen != 0) op = 0;
                else litLen = ComprimentoLiterais(ref pos, out op);
            }
            else if (op == 0x11) break;
            else throw new InvalidDataException("opcode inválido " + op.ToString("X"));

            int from = d - matchOfs - 1;
            for (int i = 0; i < len; i++) dst[d++] = dst[from++];  // OVERLAP possível
            for (int i = 0; i < litLen; i++) dst[d++] = src[pos++];
        }

        // Comprimento de literais; um byte de opcode que não é literal fica em opc.
        int ComprimentoLiterais(ref int pp, out byte opc)
        {
            byte b = src[pp++];
            opc = 0;
            if (b >= 1 && b <= 0xF) return b + 3;
            if (b == 0)
            {
                int l = 0xF;
                while ((b = src[pp++]) == 0) l += 0xFF;
                return l + b + 3;
            }
            if ((b & 0xF0) != 0) opc = b;
            return 0;
        }

        // Comprimento longo de cópia.
        int ComprimentoLongo(ref int pp)
        {
            int l = 0;
            byte b = src[pp++];
            if (b == 0)
            {
                l = 0xFF;
                while ((b = src[pp++]) == 0) l += 0xFF;
            }
            return l + b;
        }

        // Offset de cópia em dois bytes; os 2 bits baixos são literais.
        int OffsetDoisBytes(ref int pp, out int lit)
        {
            byte b1 = src[pp++], b2 = src[pp++];
            lit = b1 & 3;
            return (b1 >> 2) | (b2 << 6);
        }
    }
}

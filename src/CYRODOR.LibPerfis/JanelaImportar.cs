using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRODOR.LibPerfis
{
	/// <summary>Perfil importado: a linha da fonte (nativa da familia de origem) e
	/// o nome que ele tera no destino.</summary>
	sealed class PerfilImp
	{
		public PerfilImp(FamiliaImp familia, string origem, object[] linha)
		{
			Familia = familia; Origem = origem; Nome = origem; Linha = linha;
		}
		public FamiliaImp Familia { get; }
		public string Origem { get; }
		public string Nome { get; set; }
		public bool DeFabrica { get; internal set; }
		/// <summary>Familia escolhida pra este perfil. Null = a da planilha fonte.</summary>
		public string? Destino { get; set; }
		public object[] Linha { get; }
		public string Detalhe { get; internal set; } = "";
		public string ClasseOrigem { get; internal set; } = "";
		public string ClasseDestino { get; internal set; } = "";
		public Situacao Situacao { get; internal set; }
		/// <summary>Nome sugerido quando ha conflito.</summary>
		public string? Sugestao { get; internal set; }
		public bool Incluir { get; set; } = true;
		/// <summary>Familia em que este perfil vai entrar.</summary>
		public string DestinoEfetivo => Importacao.NomeFamilia(Destino ?? Familia.Destino);
		/// <summary>
		/// These three situations are errors. Entra excludes them only through the enum ordering
		/// and the Duplicado test.
		/// </summary>
		public bool Erro => Situacao is Situacao.Indefinido or Situacao.SecaoFora or Situacao.ClasseErrada;
		/// <summary>
		/// This relies on the order of Situacao members: every value up to NovoGemeo counts as new,
		/// and Duplicado enters too. Reordering the enum changes who is imported.
		/// </summary>
		public bool Entra => (Situacao <= Situacao.NovoGemeo || Situacao == Situacao.Duplicado) && Incluir;
	}

	/// <summary>Uma família (tabela) da planilha de origem, com os perfis exatos que ela tem.</summary>
	sealed class FamiliaImp
	{
		public FamiliaImp(Familia fonte) { Fonte = fonte; }
		public Familia Fonte { get; }
		public string Tabela => Fonte.Tabela;
		/// <summary>Nome humano: o RunName, ou o TypeName quando nao ha RunName.</summary>
		public string Titulo => Fonte.RunName.Length > 0 ? Fonte.RunName : Fonte.TypeNameText;
		/// <summary>TypeName da primeira linha (vazio quando a classe nao tem linha).</summary>
		public string Codigo => Fonte.Master.Linhas.Count > 0 ? Fonte.Master.Texto(Fonte.Master.Linhas[0], "TypeName") : "";
		public bool Incluir { get; set; } = true;
		public string Destino { get; set; } = "";
		public string ClasseCodigo { get; internal set; } = "";
		public bool TabelaNoDestino { get; internal set; }
		public List<PerfilImp> Perfis { get; } = new List<PerfilImp>();
		/// <summary>
		/// Uses the same ordering rule as Entra, but Duplicado is not counted as new.
		/// </summary>
		public int Novos => Perfis.Count(p => p.Situacao <= Situacao.NovoGemeo);
		public int Erros => Perfis.Count(p => p.Erro);
	}

	/// <summary>O que existe na planilha de destino.</summary>
	sealed class DestinoImp
	{
		/// <summary>Nome que a planilha tem para a tabela (key = nome CYRODOR).</summary>
		public Dictionary<string, string> Master { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, Tabela> MasterCyrodor { get; } = new Dictionary<string, Tabela>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, List<Coluna>> ColunasCyrodor { get; } = new Dictionary<string, List<Coluna>>(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, HashSet<string>> Secoes { get; } = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Unlike the other maps here, class codes are compared with exact case.
		/// </summary>
		public Dictionary<string, string> Classes { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
		public HashSet<string> Subtipos { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public HashSet<string> Tabelas { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public HashSet<string> Codigos { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Tabela da planilha do destino com esse nome (null = nao existe).</summary>
		public string TabelaCyrodor(string nome) => MasterCyrodor.Keys.FirstOrDefault(t => string.Equals(Master.TryGetValue(t, out var n) ? n : "", nome, StringComparison.OrdinalIgnoreCase));
		/// <summary>Tabela que ja tem esse nome mas com outra chave CYRODOR, ou null.</summary>
		public string OutraComNome(string nome) =>
			Master.Where(kv => !MasterCyrodor.ContainsKey(kv.Key) && string.Equals(kv.Value, nome, StringComparison.OrdinalIgnoreCase))
				.Select(kv => kv.Key).FirstOrDefault();
	}

	/// <summary>Uma tabela do destino onde os perfis entram: nova ou ja existente.</summary>
	sealed class AlvoImp
	{
		/// <summary>Nome que a tabela tera.</summary>
		public string Nome { get; init; } = "";
		/// <summary>Tabela existente onde os perfis entram; null quando e uma tabela nova.</summary>
		public string? TabelaExistente { get; init; }
		public string Tabela { get; set; } = "";
		public string Codigo { get; set; } = "";
		public string Pasta { get; set; } = "";
		public string RunName { get; set; } = "";
		public List<PerfilImp> Perfis { get; } = new List<PerfilImp>();
		public List<string> Erros { get; } = new List<string>();
		public List<string> Avisos { get; } = new List<string>();
		public bool Nova => TabelaExistente == null;
		public int Entram => Perfis.Count(p => p.Entra);
	}

	/// <summary>Tipologia de um nome pela forma: o maior prefixo conhecido num mapa prefixo->classe.</summary>
	static class Formas
	{
		// Indice de um mapa, montado uma vez e refeito quando o mapa muda de tamanho.
		sealed class Indice
		{
			public int Conta;
			public int Max;
			public Dictionary<string, string> SemCaixa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Chaves que, sem caixa, coincidem com outra chave de classe diferente.
			public HashSet<string> Ambiguas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}
		/// <summary>
		/// Keyed by dictionary instance and weakly held, so an index is discarded together with its
		/// dictionary.
		/// </summary>
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Indice> _ix = new System.Runtime.CompilerServices.ConditionalWeakTable<object, Indice>();
		static Indice Ix(IReadOnlyDictionary<string, string> classes)
		{
			// The lock covers both the lookup and the rebuild, so two threads never build or
			// publish an index for the same map at once.
			lock (_ix)
			{
				// Staleness is detected only by Count. A change that keeps the count, such as
				// replacing a value or removing one key and adding another, reuses the old index.
				if (_ix.TryGetValue(classes, out var r) && r.Conta == classes.Count) return r;
				r = new Indice { Conta = classes.Count };
				foreach (var kv in classes)
				{
					// Empty keys are ignored, so they affect neither Max nor lookups.
					if (kv.Key.Length == 0) continue;
					r.Max = Math.Max(r.Max, kv.Key.Length);
					// The first spelling seen wins in SemCaixa. A later spelling with a different
					// class (trimmed, case-insensitive) is marked ambiguous. Because Ambiguas
					// ignores case, both spellings then test as ambiguous.
					if (!r.SemCaixa.TryGetValue(kv.Key, out var outra)) r.SemCaixa[kv.Key] = kv.Key;
					else if (!string.Equals(classes[outra].Trim(), kv.Value.Trim(), StringComparison.OrdinalIgnoreCase)) r.Ambiguas.Add(kv.Key);
				}
				_ix.AddOrUpdate(classes, r);
				return r;
			}
		}

		/// <summary>A chave do maior prefixo de <paramref name="nome"/> que a planilha conhece.</summary>
		public static string? Prefixo(string nome, IReadOnlyDictionary<string, string> classes, StringComparison cmp)
		{
			var ix = Ix(classes);
			bool ord = cmp == StringComparison.Ordinal;
			// Tries lengths from the longest known key downward, so the first hit is the longest
			// prefix. With keys "C" and "CX", "CX150" yields "CX".
			for (int n = Math.Min(ix.Max, nome.Length); n > 0; n--)
			{
				var pre = nome.Substring(0, n);
				// Exact-case matching here relies on the dictionary's own comparer.
				if (ord) { if (classes.ContainsKey(pre)) return pre; continue; }
				if (ix.SemCaixa.TryGetValue(pre, out var chave)) return chave;
			}
			return null;
		}

		/// <summary>A tipologia que o mapa da a este nome pelo maior prefixo exato, e se
		/// ha duvida quando a caixa muda a resposta.</summary>
		public static (string classe, string? chave, bool duvida) De(string nome, IReadOnlyDictionary<string, string> classes)
		{
			var chaveOrd = Prefixo(nome, classes, StringComparison.Ordinal);
			var chaveCai = Prefixo(nome, classes, StringComparison.OrdinalIgnoreCase);
			var ord = chaveOrd != null ? classes[chaveOrd].Trim() : "";
			var cai = chaveCai != null ? classes[chaveCai].Trim() : "";
			// Tambem e duvida quando a chave sem caixa e ambigua no mapa.
			return (ord, chaveOrd, !string.Equals(ord, cai, StringComparison.OrdinalIgnoreCase)
				|| (chaveCai != null && Ix(classes).Ambiguas.Contains(chaveCai)));
		}
		/// <summary>A tipologia de um codigo: a da chave igual a ele sem caixa, ou senao
		/// a do maior prefixo.</summary>
		public static string DoCodigo(string codigo, IReadOnlyDictionary<string, string> classes)
		{
			// A default KeyValuePair has a null Key, which is how "no equal key" is detected.
			var igual = classes.FirstOrDefault(kv => string.Equals(kv.Key, codigo, StringComparison.OrdinalIgnoreCase));
			var chave = igual.Key != null ? igual.Key : Prefixo(codigo, classes, StringComparison.OrdinalIgnoreCase);
			return chave != null ? classes[chave].Trim() : "";
		}
		/// <summary>Começo letroso do nome: "Comp1500" > "Comp", "18in-MagDim" > "".</summary>
		public static string Letras(string nome)
			=> new string(nome.TakeWhile(char.IsLetter).ToArray());

		/// <summary>Sugestao pela forma: prefixo curto (1-5 letras) da mesma tipologia do
		/// perfil mais o sufixo do nome.</summary>
		public static string? Sugerir(string nome, string classe, IReadOnlyDictionary<string, string> classes)
		{
			if (classe.Length == 0) return null;
			// "Comp1500" gives the suffix "1500". A name with no leading letters keeps its whole
			// text as suffix.
			var sufixo = nome.Substring(Letras(nome).Length);
			// Candidates are all-letter keys of 1 to 5 characters with the same class, tried
			// shortest first and then ordinally, so the result is deterministic.
			foreach (var pre in classes.Where(kv => string.Equals(kv.Value.Trim(), classe, StringComparison.OrdinalIgnoreCase)
				&& kv.Key.Length is > 0 and <= 5 && kv.Key.All(char.IsLetter))
				.Select(kv => kv.Key).OrderBy(k => k.Length).ThenBy(k => k, StringComparer.Ordinal))
			{
				var cand = (pre + sufixo).Trim();
				var (classeCand, _, duvida) = De(cand, classes);
				// So vale o nome que casa sem duvida com a mesma tipologia.
				if (!duvida && string.Equals(classeCand, classe, StringComparison.OrdinalIgnoreCase))
					return cand;
			}
			return null;
		}
	}

	/// <summary>Pasta da árvore de cada RunName.</summary>
	static class Pastas
	{
		public const string Cliente = "Biblioteca do cliente";

		/// <summary>
		/// The first test that matches wins. "CYRODOR LSF - Tubo" goes to Steel frame, not Tubos,
		/// and anything unmatched falls into Formados a frio.
		/// </summary>
		public static string De(string runName)
		{
			if (runName.StartsWith("CYRODOR Cliente", StringComparison.OrdinalIgnoreCase)) return Cliente;
			if (runName.StartsWith("CYRODOR LSF", StringComparison.OrdinalIgnoreCase)) return "Steel frame (LSF)";
			if (runName.StartsWith("CYRODOR Telha", StringComparison.OrdinalIgnoreCase)) return "Telhas";
			if (runName.IndexOf("Tubo", StringComparison.OrdinalIgnoreCase) >= 0) return "Tubos";
			if (runName.IndexOf("Barra", StringComparison.OrdinalIgnoreCase) >= 0) return "Barras";
			if (runName.IndexOf("Gerdau", StringComparison.OrdinalIgnoreCase) >= 0 || runName.IndexOf("laminad", StringComparison.OrdinalIgnoreCase) >= 0) return "Laminados (Gerdau)";
			return "Formados a frio";
		}

		/// <summary>Pastas, na ordem da árvore.</summary>
		public static readonly string[] Todas =
		{
			"Laminados (Gerdau)", "Formados a frio", "Tubos", "Barras",
			"Steel frame (LSF)", "Telhas", Cliente,
		};

		public static int Ordem(string pasta)
		{
			var i = Array.IndexOf(Todas, pasta);
			// An unknown folder gets 99 and sorts after every known one.
			return i >= 0 ? i : 99;
		}

		/// <summary>Nome de classe da pasta: prefixo da pasta mais a descrição, sem repetir
		/// a palavra que a descrição já tem.</summary>
		public static string RunName(string pasta, string descricao)
		{
			var d = descricao.Trim();
			bool Tem(string w) => d.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
			// The words added are the ones De searches for. A RunName built here is classified by
			// De back into its folder when the description holds no other such word.
			return pasta switch
			{
				_ when pasta == Cliente => "CYRODOR Cliente - " + d,
				"Steel frame (LSF)" => "CYRODOR LSF - " + d,
				"Telhas" => "CYRODOR Telha - " + d,
				"Tubos" => "CYRODOR - " + (Tem("tubo") ? d : "Tubo " + d),
				"Barras" => "CYRODOR - " + (Tem("barra") || Tem("tubo") ? d : "Barra " + d),
				"Laminados (Gerdau)" => "CYRODOR - " + (Tem("laminad") || Tem("gerdau") || Tem("tubo") || Tem("barra") ? d : d + " laminado"),
				_ => "CYRODOR - " + d,
			};
		}
	}
}

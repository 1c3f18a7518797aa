using System;
using System.Collections.Generic;
using System.Linq;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services;

/// <summary>Regras de apresentação dos programas: catálogo + assinatura → o que mostrar e que ações oferecer.
/// Sem UI — é o que a vitrine consome.</summary>
public static class AppProducts
{
    public const string PluginAsCode = "plugin-as";
    /// <summary>Nome de exibição dos módulos do Struct ("base" é o módulo base, mas o cliente fala em "Base").</summary>
    public static string ModuleName(string id, CatalogProduct? product = null)
        => product?.Modules?.FirstOrDefault(m => m.Id == id)?.Name ?? id switch
        {
            "base" => "Base",
            "galpoes-estruturas" => "Galpões e estruturas",
            "steel-frame" => "Steel frame",
            "calculo" => "Cálculo",
            "*" => "Todos os módulos",
            _ => id,
        };

    /// <summary>Módulos liberados, já com o nome de exibição — ou "" quando o programa ainda não chegou.</summary>
    public static string ModulesText(PlanStatus? plan, string code, CatalogProduct? product = null)
    {
        if (plan?.Products is null || !plan.Products.TryGetValue(code, out var ms) || ms.Length == 0) return "";
        // No plugin, o coringa vale por todos os módulos
        if (code == PluginAsCode)
            return ms.Contains("*") ? "Todos os módulos" : string.Join(" · ", ms);
        // No Calc, "calculo" equivale ao módulo base e não se repete
        IEnumerable<string> shown = code == "calc"
            ? ms.Select(m => m == "calculo" ? "base" : m).Distinct()
            : ms;
        return string.Join(" · ", shown.Select(m => ModuleName(m, product)));
    }

    public static bool Included(PlanStatus? plan, string code)
    {
        if (plan is null || plan.Status is SubscriptionStatus.None or SubscriptionStatus.Expired
            or SubscriptionStatus.Cancelled or SubscriptionStatus.Suspended) return false;
        // Servidor antigo (sem matriz): o plugin segue pela lista de recursos do plano
        if (plan.Products is not null) return plan.Products.TryGetValue(code, out var ms) && ms.Length > 0;
        return code == PluginAsCode && plan.Features.Count > 0;
    }

    /// <summary>Há versão instalada e, no release, mais nova que ela. Versão instalada desconhecida vale como 0.0.0.</summary>
    public static bool HasUpdate(ProductState s)
    {
        if (!s.Installed || s.Available is null) return false;
        return SemVer.Parse(s.Available).CompareTo(SemVer.Parse(s.InstalledVersion ?? "0.0.0")) > 0;
    }

    /// <summary>Ações oferecidas para o programa, na ordem de exibição.</summary>
    public static IReadOnlyList<ProductAction> Actions(CatalogProduct p, bool included, ProductState s)
    {
        var list = new List<ProductAction>();
        if (included)
        {
            if (p.IsPluginAs) list.Add(ProductAction.ManagePlugin);
            else if (p.IsInno)
            {
                if (s.Installed) list.Add(ProductAction.Open);
                if (s.Installed && HasUpdate(s)) list.Add(ProductAction.Update);
                if (!s.Installed && s.Available is not null) list.Add(ProductAction.Install);
            }
            if (list.Count == 0 && p.InfoUrl is not null) list.Add(ProductAction.LearnMore);
        }
        else
        {
            if (p.SalesUrl is not null) list.Add(ProductAction.Buy);
            if (p.InfoUrl is not null) list.Add(ProductAction.LearnMore);
            if (p.IsPluginAs && s.Installed) list.Add(ProductAction.ManagePlugin);
        }
        return list;
    }

    public static string Label(ProductAction a, CatalogProduct p, ProductState s) => a switch
    {
        ProductAction.Open => "Abrir",
        ProductAction.Install => "Instalar",
        ProductAction.Update => "Atualizar para " + s.Available,
        ProductAction.ManagePlugin => s.Installed ? "Gerenciar plugin" : "Instalar plugin",
        ProductAction.Buy => "Comprar",
        ProductAction.LearnMore => "Saiba mais",
        _ => a.ToString(),
    };
}

/// <summary>Estado de um programa da vitrine, pronto para exibir.
/// <see cref="Available"/> é a versão do <b>release</b> desse programa; serve para <b>comparar</b> com
/// <see cref="InstalledVersion"/>.</summary>
public sealed record ProductState(bool Installed, string? InstalledVersion, string? Available);

/*
 * Immutable record shapes for cosmetic purchase and equip requests, the pet species catalog, and
 * pet purchase request and reply; the request bodies are internal, while catalog and purchase
 * results are public.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Authentication;

internal sealed record PurchaseCosmeticBody(string CosmeticId);
internal sealed record EquipCosmeticBody(string CosmeticId, string Type);
public sealed record PetSpeciesCatalogResponse(Dictionary<string, PetSpeciesInfo> Species);
/// <summary>
/// Stats are int and both prices are long; as a record, two instances are equal only when all seven
/// values match.
/// </summary>
public sealed record PetSpeciesInfo(string Name, string Rarity, int Attack, int Defense, int Speed, long PriceEggs, long PricePearls);
public sealed record PetPurchaseResponse(PetSummary Pet);
public sealed record PetSummary(string Id, string Species, string Name, string Rarity, int Level);
internal sealed record PetPurchaseBody(string Species, string Currency);

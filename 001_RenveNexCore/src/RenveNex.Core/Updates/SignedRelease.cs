namespace RenveNex.Core.Updates;

/// <summary>
/// O documento de uma versão achada pelo Connect, ainda <b>nada verificado</b>. O que chega por
/// este tipo é um <c>latest.json</c> com a assinatura, e a assinatura é conferida <i>sobre os
/// bytes deste texto</i> antes de serem lidos, porque ler primeiro e reserializar depois
/// assinaria a sua ideia do documento, não o que o servidor entregou.
/// </summary>
public sealed record SignedRelease(string Entry, string Signature);

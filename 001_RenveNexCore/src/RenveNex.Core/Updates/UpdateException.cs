namespace RenveNex.Core.Updates;

/// <summary>Uma atualização que não andou; a mensagem é a que a pessoa lê.</summary>
public sealed class UpdateException(string message) : Exception(message);

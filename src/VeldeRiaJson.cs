namespace VeldeRia
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(global::System.Text.Json.JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.EmailLogin))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.EmailRegistration))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.AuthResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.TelegramLogin))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.TelegramState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.TelegramExchange))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.Profile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.Tariff[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.Family))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.Invitation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.InvitationRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.AcceptInvitation))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.ReferralSettings))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::VeldeRia.NotificationUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, bool>))]
    internal sealed partial class VeldeRiaJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

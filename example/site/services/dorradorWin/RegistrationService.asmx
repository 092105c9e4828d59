<%@ WebService Language="C#" Class="dorrador.Services.RegistrationService, Platform" %>

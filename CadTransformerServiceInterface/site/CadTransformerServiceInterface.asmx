<%@ WebService Language="C#" Class="Selmevex.Core.CadTransformerServiceInterface" %>

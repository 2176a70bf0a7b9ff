<%@ WebService Language="C#" Class="AutomationServiceInterface" %>

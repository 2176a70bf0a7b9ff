<%@ Application Inherits="CoreServiceAPI.WebApiApplication" Language="C#" %>

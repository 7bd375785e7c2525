<%@ Application Inherits="QueueServer.WebApiApplication" Language="C#" %>

<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="API_MobileApi" %>

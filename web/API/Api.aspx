<%@ Page Language="C#" AutoEventWireup="true" Inherits="EvreTix.WebSite.API.Api" %>

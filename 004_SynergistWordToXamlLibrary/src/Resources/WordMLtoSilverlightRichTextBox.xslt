<?xml version="1.0" encoding="utf-8"?>
<!-- WordOpenXML to a Silverlight RichTextBox of Paragraphs. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"
    exclude-result-prefixes="w">
  <xsl:include href="Common.xsl"/>
  <xsl:output method="xml" indent="yes" omit-xml-declaration="yes"/>

  <xsl:template match="/">
    <RichTextBox>
      <xsl:apply-templates select="$body/w:p | $body/w:tbl"/>
    </RichTextBox>
  </xsl:template>

  <xsl:template match="w:p">
    <Paragraph>
      <xsl:if test="w:pPr/w:numPr">
        <Run>
          <xsl:attribute name="Text"><xsl:call-template name="marker"/></xsl:attribute>
        </Run>
      </xsl:if>
      <xsl:apply-templates select="w:r | w:hyperlink/w:r"/>
    </Paragraph>
  </xsl:template>

  <!-- A row is a Paragraph, its cells parted by tabs. -->
  <xsl:template match="w:tbl">
    <xsl:for-each select="w:tr">
      <Paragraph>
        <xsl:for-each select="w:tc">
          <xsl:if test="position() &gt; 1">
            <Run Text="&#9;"/>
          </xsl:if>
          <xsl:apply-templates select="w:p/w:r"/>
        </xsl:for-each>
      </Paragraph>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="inline">
    <xsl:param name="content"/>
    <InlineUIContainer>
      <xsl:copy-of select="$content"/>
    </InlineUIContainer>
  </xsl:template>

  <xsl:template name="shadow">
    <xsl:param name="owner"/>
    <xsl:param name="depth"/>
    <xsl:param name="angle"/>
    <xsl:element name="{$owner}.Effect">
      <DropShadowEffect ShadowDepth="{$depth}" Direction="{$angle}"/>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>

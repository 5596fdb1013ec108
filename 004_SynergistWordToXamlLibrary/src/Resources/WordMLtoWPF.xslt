<?xml version="1.0" encoding="utf-8"?>
<!-- WordOpenXML to a WPF FlowDocument. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"
    exclude-result-prefixes="w">
  <xsl:include href="Common.xsl"/>
  <xsl:output method="xml" indent="yes" omit-xml-declaration="yes"/>

  <xsl:param name="PagePadding" select="'Auto'"/>
  <xsl:param name="ColumnWidth" select="'Auto'"/>
  <xsl:param name="IsOptimalParagraphEnabled" select="false()"/>
  <xsl:param name="IsHyphenationEnabled" select="false()"/>
  <xsl:param name="IsColumnWidthFlexible" select="false()"/>
  <xsl:param name="DropShadowSoftness" select="0.1"/>
  <xsl:param name="DropShadowNoise" select="0"/>

  <xsl:template match="/">
    <FlowDocument PagePadding="{$PagePadding}" ColumnWidth="{$ColumnWidth}" IsOptimalParagraphEnabled="{$IsOptimalParagraphEnabled}" IsHyphenationEnabled="{$IsHyphenationEnabled}" IsColumnWidthFlexible="{$IsColumnWidthFlexible}">
      <xsl:apply-templates select="$body/w:p | $body/w:tbl"/>
    </FlowDocument>
  </xsl:template>

  <xsl:template match="w:p">
    <Paragraph>
      <xsl:apply-templates select="w:r | w:hyperlink/w:r"/>
    </Paragraph>
  </xsl:template>

  <!-- The first paragraph of a list (one numId) holds the List; the others follow as its items. -->
  <xsl:template match="w:p[w:pPr/w:numPr]">
    <xsl:if test="not(preceding-sibling::*[1][w:pPr/w:numPr/w:numId/@w:val = current()/w:pPr/w:numPr/w:numId/@w:val])">
      <xsl:variable name="numFmt"><xsl:call-template name="numFmt"/></xsl:variable>
      <List MarkerStyle="Decimal">
        <xsl:if test="$numFmt = 'bullet'">
          <xsl:attribute name="MarkerStyle">Disc</xsl:attribute>
        </xsl:if>
        <xsl:apply-templates select="." mode="item"/>
      </List>
    </xsl:if>
  </xsl:template>

  <xsl:template match="w:p" mode="item">
    <ListItem>
      <Paragraph>
        <xsl:apply-templates select="w:r | w:hyperlink/w:r"/>
      </Paragraph>
    </ListItem>
    <xsl:apply-templates select="following-sibling::*[1][w:pPr/w:numPr/w:numId/@w:val = current()/w:pPr/w:numPr/w:numId/@w:val]" mode="item"/>
  </xsl:template>

  <xsl:template match="w:tbl">
    <Table>
      <TableRowGroup>
        <xsl:for-each select="w:tr">
          <TableRow>
            <xsl:for-each select="w:tc">
              <TableCell>
                <xsl:apply-templates select="w:p | w:tbl"/>
              </TableCell>
            </xsl:for-each>
          </TableRow>
        </xsl:for-each>
      </TableRowGroup>
    </Table>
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
    <xsl:element name="{$owner}.BitmapEffect">
      <DropShadowBitmapEffect ShadowDepth="{$depth}" Direction="{$angle}" Softness="{$DropShadowSoftness}" Noise="{$DropShadowNoise}"/>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
